using System;
using System.Runtime.InteropServices;

namespace ValdaTro.Firewall.Adapters.Nlm
{
    // Vlastne interop deklaracie Network List Manager (netlistmgr.h). Metody sa volaju
    // cez vtable, preto su vsetky sloty pred pouzitymi deklarovane v poradi z IDL;
    // nepouzite sloty maju len zastupny podpis.

    [ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), ClassInterface(ClassInterfaceType.None)]
    public class NetworkListManagerClass
    {
    }

    [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkListManager
    {
        [PreserveSig] int GetNetworks(int flags, [MarshalAs(UnmanagedType.IDispatch)] out object enumNetworks);
        [PreserveSig] int GetNetwork(Guid networkId, [MarshalAs(UnmanagedType.IDispatch)] out object network);
        [PreserveSig] int GetNetworkConnections(out IEnumNetworkConnections enumConnections);
    }

    [ComImport, Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IEnumNetworkConnections
    {
        [PreserveSig] int get__NewEnum([MarshalAs(UnmanagedType.IUnknown)] out object enumVariant);
        [PreserveSig] int Next(int celt,
            [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] INetworkConnection[] rgelt,
            out int fetched);
    }

    [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INetworkConnection
    {
        [PreserveSig] int GetNetwork([MarshalAs(UnmanagedType.IDispatch)] out object network);
        [PreserveSig] int get_IsConnectedToInternet(out short connected);
        [PreserveSig] int get_IsConnected(out short connected);
        [PreserveSig] int GetConnectivity(out int connectivity);
        [PreserveSig] int GetConnectionId(out Guid connectionId);
        [PreserveSig] int GetAdapterId(out Guid adapterId);
    }
}
