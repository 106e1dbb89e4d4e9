/*
 * Pairs a success flag with a message; Valid carries a null message and ErrorReadOnly a fixed
 * text.
 */
namespace CynoDex.Configuration.Schema;
public record ValidationResult(bool IsValid, string Message)
{
    public static ValidationResult Valid { get; } = new ValidationResult(true, null!);
    public static ValidationResult ErrorReadOnly { get; } = new ValidationResult(false, "Configuration is readonly.");
}
