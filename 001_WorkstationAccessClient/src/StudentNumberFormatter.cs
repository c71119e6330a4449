/*
 * Turns eight digits, ignoring spaces and hyphens, into "1234567-8" form; other input is returned
 * trimmed.
 */
namespace WorkstationAccessClient;

public static class StudentNumberFormatter
{
    public static string Format(string? value)
    {
        string cleaned = (value ?? "").Trim();
        string digits = cleaned.Replace("-", "").Replace(" ", "");
        if (digits.Length != 8 || !digits.All(char.IsDigit))
        {
            return cleaned;
        }

        return $"{digits[..7]}-{digits[7]}";
    }
}
