namespace WorkstationAccessClient;

/// <summary>
/// A COM port and the description Windows gives its device; the description may be empty.
/// </summary>
public sealed record SerialPortInfo(string PortName, string Description)
{
    /// <summary>
    /// "COM7 - USB-SERIAL CH340", or the bare port name when there is no description.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(Description) ? PortName : $"{PortName} - {Description}";
}
