using SwAssistant.AddIn.Tools;

namespace SwAssistant.Connector;

internal sealed partial class ConnectorForm
{
    // Set on the tool thread while SOLIDWORKS is attached; null while waiting.
    private ToolHost _tools;
}
