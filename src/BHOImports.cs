/*
 * Declares the COM interfaces, enums and structures that let managed code be given a site by a COM
 * host, query that site for services, and answer its command status and execution calls.
 * IObjectWithSite carries the site in, IServiceProvider looks up an object on that site, and
 * IOleCommandTarget carries QueryStatus and Exec calls.
 */
using System;
using System.Runtime.InteropServices;

namespace IE2OneNote
{
    [ComImport(),
    Guid("6d5140c1-7436-11ce-8034-00aa006009fa"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IServiceProvider
    {
        /// <summary>
        /// The service comes back marshalled as a plain IUnknown object, so the caller casts it to
        /// the interface it needs.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object QueryService(ref Guid guidService, ref Guid riid);

    } // interface IServiceProvider

    [ComImport()]
    [GuidAttribute("FC4801A3-2BA9-11CF-A229-00AA003D7352")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectWithSite
    {
        void SetSite([In, MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);

        void GetSite(ref System.Guid riid,
                     out IntPtr ppvSite);
    }
    
    // IOleCommandTarget and structures
    /// <summary>
    /// Bit flags. QueryStatus combines SUPPORTED and ENABLED.
    /// </summary>
    public enum OLECMDF : uint
    {
        /// <summary>
        /// Each value is a separate power of two, so flags can be OR-ed together.
        /// </summary>
        OLECMDF_SUPPORTED = 1,
        OLECMDF_ENABLED = 2,
        OLECMDF_LATCHED = 4,
        OLECMDF_NINCHED = 8
    }

    public enum OLECMDTEXTF : uint
    {
        OLECMDTEXTF_NONE = 0,
        OLECMDTEXTF_NAME = 1,
        OLECMDTEXTF_STATUS = 2
    }

    public enum OLECMDEXECOPT : uint
    {
        OLECMDEXECOPT_DODEFAULT = 0,
        OLECMDEXECOPT_PROMPTUSER = 1,
        OLECMDEXECOPT_DONTPROMPTUSER = 2,
        OLECMDEXECOPT_SHOWHELP = 3
    }


    public struct OLECMD
    {
        public uint cmdID;
        public OLECMDF cmdf;

    }

    public struct OLECMDTEXT
    {
        public OLECMDTEXTF cmdtextf;
        public uint cwActual;
        public uint cwBuf;
        public char [] rgwz;
    }

    [ComImportAttribute()]
    [GuidAttribute("b722bccb-4e68-101b-a2bc-00aa00404770")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleCommandTarget
    {
        /// <summary>
        /// prgCmds is a ref to one OLECMD, so the managed side reaches only the first entry
        /// whatever cCmds says, and pCmdText stays an unmarshalled pointer.
        /// </summary>
        void QueryStatus(
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid pguidCmdGroup,
            [In]uint cCmds,
            [In, Out]ref OLECMD prgCmds,
            [In, Out]IntPtr pCmdText);

        /// <summary>
        /// The group GUID arrives as a pointer to a GUID structure (LPStruct), while pvaIn and
        /// pvaOut are passed through as raw pointers.
        /// </summary>
        void Exec(
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid pguidCmdGroup,
            [In]uint nCmdID,
            [In]OLECMDEXECOPT nCmdexecopt,
            [In]IntPtr pvaIn,
            [In, Out]IntPtr pvaOut);
    }


}
