/*
 * Declares the shell's IShellLinkW COM interface and the ShellLink class, which let managed code
 * create and read shortcut files. Because the interface is IUnknown-based, each method is bound by
 * its position in the table. Reordering or dropping a declaration would call the wrong native
 * slot. The Get methods fill a StringBuilder the caller supplies and pass its capacity as taille.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
[ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellLinkW
{
        /// <summary>
        /// donnees may be IntPtr.Zero when no find data is wanted; options take the shell's SLGP_
        /// flags.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder fichier, int taille, IntPtr donnees, uint options);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder texte, int taille);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string texte);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dossier, int taille);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dossier);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int taille);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short touche);
        void SetHotkey(short touche);
        void GetShowCmd(out int affichage);
        void SetShowCmd(int affichage);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder fichier, int taille, out int indice);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string fichier, int indice);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string chemin, uint reserve);
        /// <summary>
        /// fenetre owns any UI that resolution may show; options are SLR_ flags.
        /// </summary>
        void Resolve(IntPtr fenetre, uint options);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string fichier);
}

/// <summary>
/// Shell link COM class (CLSID_ShellLink); <c>new CShellLink()</c> creates the shell's object, which
/// implements <see cref="IShellLinkW"/> and IPersistFile.
/// </summary>
[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
class CShellLink
{
}
