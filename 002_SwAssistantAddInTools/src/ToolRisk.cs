/*
 * Declares five ToolRisk values, numbered 0 for Read through 4 for Script.
 */
namespace SwAssistant.AddIn.Tools
{
    public enum ToolRisk { Read, Create, Modify, Destructive, Script }
}
