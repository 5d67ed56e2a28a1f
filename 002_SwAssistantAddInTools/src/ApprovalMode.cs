/*
 * Declares three approval modes, numbered 0 to 2 in declaration order.
 */
namespace SwAssistant.AddIn.Tools
{
    public enum ApprovalMode { Approved, Return, PromptInSw }
}
