using System;
using System.IO;
using LPRService.Shared;

/// <summary>A module of the tests: notes each call it gets, a line each, in the file PostData("file", path) names;
/// PostData("event", text) triggers an event through its owner</summary>
public class ProbeModule : MarshalByRefObject, IModule
{
    private string _file;
    private IModuleOwner _owner;

    /// <summary>
    /// A null lease keeps the remote object alive for as long as the service holds it.
    /// </summary>
    public override object InitializeLifetimeService() => null;

    private void Note(string line)
    {
        // Nothing is written until PostData("file", …) sets a path.
        if (_file != null)
            File.AppendAllText(_file, line + "\n");
    }

    public void Start(IModuleOwner owner) => _owner = owner;

    public void Stop() => Note("Stop");

    public string Index() => "";

    public string GetViewTemplate(string name) => "";

    public void OnPlateTrigger(SimplePlate sp) => Note($"OnPlateTrigger {sp.Text} {sp.NormalizedText} {sp.ChanelId} {sp.Time:s}");

    public void PostData(string key, string data)
    {
        if (key == "event")
            _owner.TriggerEvent(IntPtr.Zero, new ExternalEventTriggerConfig { Text = data, Tags = new[] { "tag" } });
        // The path is set before the note is written, so the "file" call itself is the first line
        // in the new file.
        if (key == "file")
            _file = data;
        Note($"PostData {key} {data}");
    }
}
