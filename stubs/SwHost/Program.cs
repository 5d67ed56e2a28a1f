// Stand-in for SOLIDWORKS: does the host program's part for the add-in - connect, show the task pane, disconnect on close.
using System;
using System.Windows.Forms;
using SolidWorks.Interop;
using SwAssistant.AddIn;

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        var app = new StandInApp();
        var addIn = new SwAssistantAddIn();
        if (!addIn.ConnectToSW(app, 1)) Console.Error.WriteLine("The add-in did not connect; see its log.");
        app.Window.FormClosed += (s, e) => addIn.DisconnectFromSW();
        Application.Run(app.Window);
    }
}
