/*
 * Static helpers that send adapter-board factory commands to a connected card through the client's
 * Internal.ExecuteCommand. Each one first rejects a null or disconnected client with
 * ArgumentException. Commands are addressed by name and take the port plus a config object or a
 * config name.
 */
using System;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.IO;

namespace OBNELIN.SPICE3.Internal.AdapterFactoryProgrammer
{
  sealed class AdapterProgrammer
  {
    private AdapterProgrammer() { }

    static void checkConnection(ClientAPI client)
    {
      if ((null == client) || (false == client.Connected))
        throw new ArgumentException("Not connected!");
    }

    [SPICE3APICALL]
    internal static void SetAdapterBoardConfig(ClientAPI client, IOPort port, AdapterBoardConfig config)
    {
      checkConnection(client);
      client.Internal.ExecuteCommand<object>("SetFactoryAdapterBoardConfig", port, config);
    }

    [SPICE3APICALL]
    internal static void SetAdapterBoardConfigByName(ClientAPI client, IOPort port, string name)
    {
      checkConnection(client);
      client.Internal.ExecuteCommand<object>("SetFactoryAdapterBoardConfigByName", port, name);
    }

    [SPICE3APICALL]
    internal static uint GetObnelinVendorID(ClientAPI client)
    {
      checkConnection(client);
      return client.Internal.ExecuteCommand<uint>("GetAdapterBoardObnelinVendorID");
    }

    /// <summary>
    /// Returns true only when the port has an adapter config whose VendorID equals the vendor ID
    /// the card returns. It makes two client calls, reading the config first, and a null config
    /// returns false without the second call.
    /// </summary>
    [SPICE3APICALL]
    internal static bool IsObnelinAdapter(ClientAPI client, IOPort port)
    {
      checkConnection(client);
      AdapterBoardConfig config = client.AdapterBoard.GetConfig(port);
      if ((null == config) || (config.VendorID != GetObnelinVendorID(client)))
        return false;
      return true;
    }
  }
}
