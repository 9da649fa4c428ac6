using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

using Dico = System.Collections.Generic.Dictionary<string, object>;

// The seams are static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The site stand-in (stubs/site/site.py), built in a folder of its own and served on 127.0.0.1.</summary>
sealed class Site : IDisposable
{
    static readonly string SCRIPT = Path.Combine(Essai.Racine, "stubs", "site", "site.py");
    readonly Process serveur;
    public readonly string Dossier = Essai.NouveauDossier();
    public readonly string Url;
    public readonly byte[] Cle;

    public Site()
    {
        Cle = Ed25519Tests.Hexa(Python("construire", Dossier).Trim());
        serveur = Process.Start(new ProcessStartInfo("python3", Args("servir", Dossier))
            { UseShellExecute = false, RedirectStandardOutput = true });
        Url = serveur.StandardOutput.ReadLine();
    }

    public string Www(string chemin) => Path.Combine(Dossier, "www", chemin);
    public void Publier(string id, string version) => Python("publier", Dossier, id, version, "Notes " + version);

    static string Args(params string[] a) => string.Join(" ", new[] { SCRIPT }.Concat(a).Select(Manager.Guillemets));

    static string Python(params string[] a)
    {
        using (var p = Process.Start(new ProcessStartInfo("python3", Args(a)) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            var sortie = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return sortie;
        }
    }

    public void Dispose() { try { serveur.Kill(); } catch (InvalidOperationException) { } serveur.Dispose(); }
}

/// <summary>The window's part, as the manager sees it.</summary>
sealed class FausseFenetre : IFenetre
{
    public int Fermetures;
    public string Choix, Copie;
    public bool CopieReussie = true;
    public readonly List<string> Notices = new List<string>();
    public void Fermer() { Fermetures++; }
    public string ChoisirDossier() { return Choix; }
    public bool Copier(string texte) { Copie = texte; return CopieReussie; }
    public void Notifier(string titre, string texte) { Notices.Add(titre + " : " + texte); }
}

/// <summary>Each test starts with the seams that would start a program, wait, or touch this machine's settings
/// pointed at its own: Exe is a file of the test's, launches are recorded, registry keys are the tests' own.</summary>
public abstract class Essai : IDisposable
{
    public static readonly string Racine = Trouver(AppDomain.CurrentDomain.BaseDirectory);
    static string Trouver(string d) => File.Exists(Path.Combine(d, "stubs", "site", "site.py")) ? d : Trouver(Path.GetDirectoryName(d));
    public static string NouveauDossier()
    {
        var d = Path.Combine(Path.GetTempPath(), "tt-essai-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    internal readonly List<(string exe, string[] args)> Lances = new List<(string, string[])>();
    internal readonly FausseFenetre Fenetre = new FausseFenetre();
    internal readonly string Dossier = NouveauDossier();
    internal readonly string Bureau = NouveauDossier(), Menu = NouveauDossier();
    Site site;
    internal Site Site => site ?? (site = new Site());

    protected Essai()
    {
        Manager.Exe = Path.Combine(NouveauDossier(), "TT Manager.exe");
        File.WriteAllText(Manager.Exe, "cet exécutable-ci");
        Manager.LancerExe = (exe, args) => { lock (Lances) Lances.Add((exe, args)); };
        // Hourly waits never end in a test; the short ones are skipped.
        Manager.Dormir = ms => { if (ms >= Manager.INTERVALLE_MAJ * 1000) Thread.Sleep(Timeout.Infinite); };
        Manager.EstOuvert = Installation.EstOuvert;
        Manager.DossiersHabituels = () => new List<string>();
        Manager.ChercherExistants = Installation.ChercherExistants;
        Manager.RemplacerExe = Installation.RemplacerExeLance;
        Manager.VERSION = "1.0.0";
        Installation.CleManager = @"Software\TT Manager Essais\" + Guid.NewGuid().ToString("N");
        Installation.CleDemarrage = Installation.CleManager + @"\Run";
    }

    /// <summary>A manager as Program makes it, but on the site stand-in, with its own desktop and menu.</summary>
    internal Manager Nouveau(string dossier = null, string base_ = null)
    {
        return new Manager(dossier ?? Dossier, base_ ?? Site.Url, base_ == null ? Site.Cle : null, Bureau, Menu) { Fenetre = Fenetre };
    }

    /// <summary>A page call, as Fenetre.Message makes it.</summary>
    internal static string Appel(Manager m, string nom, params object[] args) => Pont.Appeler(m, nom, args);

    internal static List<Dico> Logiciels(Manager m) => ((List<object>)m.etat()["logiciels"]).Cast<Dico>().ToList();
    internal static Dico Logiciel(Manager m, string id) => Logiciels(m).Single(l => (string)l["id"] == id);

    /// <summary>Waits until <paramref name="fait"/> holds, at most <paramref name="secondes"/>.</summary>
    internal static void Jusqua(Func<bool> fait, string quoi, int secondes = 60)
    {
        var fin = DateTime.UtcNow.AddSeconds(secondes);
        while (!fait())
        {
            Assert.True(DateTime.UtcNow < fin, quoi);
            Thread.Sleep(50);
        }
    }

    internal static List<object> Historique(Manager m) => (List<object>)m.etat()["historique"];

    /// <summary>Waits until the history holds <paramref name="n"/> entries; returns the newest.</summary>
    internal static Dico Attendre(Manager m, int n)
    {
        List<object> h = null;
        Jusqua(() => (h = Historique(m)).Count >= n, "pas d'entrée d'historique");
        return (Dico)h[0];
    }

    /// <summary>Installs a program through the page call and waits for it.</summary>
    internal static void Installer(Manager m, string id)
    {
        int avant = Historique(m).Count;
        Assert.Equal("{\"r\":\"\"}", Appel(m, "installer", id));
        var entree = Attendre(m, avant + 1);
        Assert.True((bool)entree["reussi"], (string)entree["message"]);
    }

    public void Dispose() { site?.Dispose(); }
}
