using System.Runtime.InteropServices;

namespace TextExpander.App.Native;

/// <summary>
/// MSAA's accessible object, as far as the caret lookup reads it. The members are in the
/// interface's vtable order, up to the last one used.
/// </summary>
[ComImport]
[Guid("618736E0-3C3D-11CF-810C-00AA00389B71")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IAccessible
{
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object get_accParent();

    int get_accChildCount();

    [return: MarshalAs(UnmanagedType.IDispatch)]
    object get_accChild([MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.BStr)]
    string get_accName([MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.BStr)]
    string get_accValue([MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.BStr)]
    string get_accDescription([MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.Struct)]
    object get_accRole([MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.Struct)]
    object get_accState([MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.BStr)]
    string get_accHelp([MarshalAs(UnmanagedType.Struct)] object varChild);

    int get_accHelpTopic([MarshalAs(UnmanagedType.BStr)] out string pszHelpFile, [MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.BStr)]
    string get_accKeyboardShortcut([MarshalAs(UnmanagedType.Struct)] object varChild);

    [return: MarshalAs(UnmanagedType.Struct)]
    object get_accFocus();

    [return: MarshalAs(UnmanagedType.Struct)]
    object get_accSelection();

    [return: MarshalAs(UnmanagedType.BStr)]
    string get_accDefaultAction([MarshalAs(UnmanagedType.Struct)] object varChild);

    void accSelect(int flagsSelect, [MarshalAs(UnmanagedType.Struct)] object varChild);

    void accLocation(out int pxLeft, out int pyTop, out int pcxWidth, out int pcyHeight,
        [MarshalAs(UnmanagedType.Struct)] object varChild);
}
