// Stand-in for the maker's client library: the process variables of the stand-in card.
namespace OBNELIN.SPICE3.ClientLib;

public partial class ClientAPI
{
    ProcessAPI _Process;
    public ProcessAPI Process => _Process ??= new ProcessAPI(this);
}

public class ProcessAPI
{
    readonly ClientAPI _Client;

    internal ProcessAPI(ClientAPI client)
    {
        _Client = client;
    }

    public ProcessVariables GetVariables() => _Client.GetSetting<ProcessVariables>();
    public void SetVariables(ProcessVariables variables) => _Client.SetSetting(variables);
}
