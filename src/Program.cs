/*
 * Decides how each run starts. Main first hooks assembly resolution. It then either runs a silent
 * startup check or relaunches the installed copy and exits. Otherwise it opens a Manager on the
 * install folder, or a LocalApplicationData default, and may start an updated exe afterwards.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security;
static class Program
{
        static readonly Dictionary<string, Assembly> chargees = new Dictionary<string, Assembly>();

        [STAThread]
        static int Main(string[] args)
        {
                // Must be hooked before any WebView2 type is needed, so those assemblies come from
                // embedded resources.
                AppDomain.CurrentDomain.AssemblyResolve += ChargerDll;
                RuntimeHelpers.RunClassConstructor(typeof(Manager).TypeHandle);
                Manager.EffacerAncien();
                if (args.Contains("--demarrage")) return Demarrage();
                string enregistre;
                try { enregistre = Installation.DossierEnregistre(); }
                catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is IOException) { enregistre = null; }
                var (action, installe) = Manager.ChoisirDepart(Manager.Exe, enregistre, args.Contains("--relance"));
                if (action == "relancer")
                        try { Manager.LancerExe(installe, new[] { "--relance" }); return 0; } catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is IOException) { }
                var m = new Manager(installe != null ? Path.GetDirectoryName(installe) : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TT Manager"),
                        Manager.BASE, null, null, null)
                {
                        Bienvenue = action == "installer",
                        Premier = args.Contains("--premier"),
                };
                if (!Ouvrir(m, args.Contains("--mis-a-jour"))) return 1;
                if (m.Relancer != null) try { Manager.LancerExe(m.Relancer, new[] { "--mis-a-jour" }); } catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is IOException) { }
                return 0;
        }

        /// <summary>
        /// Kept out of Main so Fenetre's types load only when this is called, after ChargerDll is
        /// registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Ouvrir(Manager m, bool misAJour) { return Fenetre.Ouvrir(m, misAJour); }

        internal static byte[] Ressource(string nom)
        {
                using (var flux = typeof(Program).Assembly.GetManifestResourceStream(nom))
                using (var m = new MemoryStream()) { flux.CopyTo(m); return m.ToArray(); }
        }

        static Assembly ChargerDll(object s, ResolveEventArgs e)
        {
                string nom = new AssemblyName(e.Name).Name + ".dll";
                // Only the two WebView2 assemblies are served here. Returning null lets normal
                // resolution handle anything else.
                if (nom != "Microsoft.Web.WebView2.Core.dll" && nom != "Microsoft.Web.WebView2.Wpf.dll")
                        return null;
                // The lock and cache load each assembly once, even when resolution fires again or
                // concurrently. Loading the bytes twice would give separate Assembly instances.
                lock (chargees)
                {
                        Assembly c;
                        if (!chargees.TryGetValue(nom, out c))
                                chargees[nom] = c = Assembly.Load(Ressource(nom));
                        return c;
                }
        }

        static int Demarrage()
        {
                try
                {
                        using (var f = new FenetreCachee())
                        {
                                var m = new Manager(Path.GetDirectoryName(Manager.Exe), Manager.BASE, null, null, null)
                                { Fenetre = f };
                                // If Verifier returns true, Dormir runs before f and its tray icon
                                // are disposed.
                                if (m.Verifier(false)) Manager.Dormir(10000);
                        }
                }
                catch (Exception) { }
                return 0;
        }
}
