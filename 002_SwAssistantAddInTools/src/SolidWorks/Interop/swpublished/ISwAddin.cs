/*
 * Declares the COM add-in interface, embedded and matched to the published definition by its Guid.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.swpublished
{
  [TypeIdentifier]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [Guid("DA306A0D-EAC5-4406-8610-B1DA805D9270")]
  [ComImport]
  public interface ISwAddin
  {
    /// <summary>
    /// For a ComImport interface, the declared member order fixes the vtable slots, so these
    /// methods must stay in order.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    bool ConnectToSW([In, MarshalAs(UnmanagedType.IDispatch)] object ThisSW, [In] int Cookie);

    [MethodImpl(MethodImplOptions.InternalCall)]
    bool DisconnectFromSW();
  }
}
