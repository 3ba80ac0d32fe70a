using System;
using System.IO;
using LPRService.Shared;

/// <summary>A module of the tests: notes each call it gets, a line each, in the file PostData("file", path) names</summary>
public class ProbeModule : MarshalByRefObject, IModule
{
    private string _file;

    public override object InitializeLifetimeService() => null;

    private void Note(string line)
    {
        if (_file != null)
            File.AppendAllText(_file, line + "\n");
    }

    public void Start(IModuleOwner owner) { }

    public void Stop() => Note("Stop");

    public string Index() => "";

    public string GetViewTemplate(string name) => "";

    public void OnPlateTrigger(SimplePlate sp) => Note($"OnPlateTrigger {sp.Text} {sp.NormalizedText} {sp.ChanelId} {sp.Time:s}");

    public void PostData(string key, string data)
    {
        if (key == "file")
            _file = data;
        Note($"PostData {key} {data}");
    }
}
