/*
 * Abstracts a license check that returns a bool and, through out, a reason string.
 */
namespace SwAssistant.AddIn
{
    public interface ILicenseProvider
    {
        bool IsValid(out string reason);
    }
}
