using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

using Dico = System.Collections.Generic.Dictionary<string, object>;

/// <summary>One test a job of TT Manager (see shared/PROJECT.md), as the program joins its parts.</summary>
public class Travaux : Essai
{
    /// <summary>
    /// Program.Main is not public, so it is reached by reflection with the arguments as one string
    /// array.
    /// </summary>
    static int Main(params string[] args) =>
        (int)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });

    [Fact]
    public void Job1_InstalleTTManagerLuiMeme()
    {
        // Under Mono, C:\Users\essai is one name in the current folder.
        Directory.SetCurrentDirectory(Dossier);
        // Profil is the home folder the self-install must stay inside.
        Manager.Profil = @"C:\Users\essai";
        var m = Nouveau();
        m.Bienvenue = true;
        Fenetre.Choix = @"C:\Users\essai";
        // choisir_dossier returns the chosen folder with TT Manager appended, joined with '/' as
        // Path.Combine does here.
        Assert.Equal("{\"r\":\"C:\\\\Users\\\\essai/TT Manager\"}", Appel(m, "choisir_dossier"));
        var dossier = @"C:\Users\essai\TT Manager";
        // Arguments are folder, desktop shortcut on, menu shortcut off; an empty r means success.
        Assert.Equal("{\"r\":\"\"}", Appel(m, "installer_manager", dossier, true, false));
        // The copy holds the bytes of the fake Manager.Exe written by Essai, the folder is
        // recorded, and only the desktop shortcut exists, naming the copy's path.
        var copie = Path.Combine(Path.GetFullPath(dossier), "TT Manager.exe");
        Assert.Equal("cet exécutable-ci", File.ReadAllText(copie));
        var ini = File.ReadAllText(Path.Combine(Path.GetFullPath(dossier), "manager.ini"));
        Assert.Contains("bureau = true", ini);
        Assert.Contains("menu = false", ini);
        Assert.Equal(Path.GetFullPath(dossier), Installation.DossierEnregistre());
        Assert.Contains(copie, File.ReadAllText(Path.Combine(Bureau, "TT Manager.lnk")));
        Assert.False(File.Exists(Path.Combine(Menu, "TT Manager.lnk")));
        // Finishing launches the copy once with --premier and closes the window once.
        Assert.Equal("{\"r\":\"\"}", Appel(m, "terminer_installation", true));
        Assert.Equal(copie, Lances.Single().exe);
        Assert.Equal(new[] { "--premier" }, Lances.Single().args);
        Assert.Equal(1, Fenetre.Fermetures);
    }

    [Fact]
    public void Job2_UneCopieEgareeRelanceLaCopieInstallee()
    {
        var installe = Path.Combine(Dossier, "TT Manager.exe");
        File.WriteAllText(installe, "la copie installée");
        // The folder is recorded but the running exe lives elsewhere, so Main relaunches the
        // installed copy with --relance and returns 0.
        Installation.EnregistrerDossier(Dossier);
        Assert.Equal(0, Main());
        Assert.Equal(installe, Lances.Single().exe);
        Assert.Equal(new[] { "--relance" }, Lances.Single().args);
    }

    [Fact]
    public void Job3_SeMetAJourPuisEffaceLAncien()
    {
        // Publishing manager 1.1.0 makes the start-up check replace the running exe: the old bytes
        // move to .ancien beside it, Relancer names the exe to restart and the window closes.
        Site.Publier("manager", "1.1.0");
        var m = Nouveau();
        m.Demarrer(false);
        Assert.Equal("1.1.0", Installation.VersionExe(Manager.Exe));
        Assert.Equal(Manager.Exe, m.Relancer);
        Assert.Equal(1, Fenetre.Fermetures);
        var ancien = Path.ChangeExtension(Manager.Exe, ".ancien");
        Assert.Equal("cet exécutable-ci", File.ReadAllText(ancien));
        // Relaunched with --mis-a-jour, the new copy deletes the old one a little later.
        Manager.DelaiEffacement = 0;
        Nouveau().Demarrer(true);
        Jusqua(() => !File.Exists(ancien), ".ancien toujours là", 5);
    }

    [Fact]
    public void Job4_ActualiseLeCatalogue()
    {
        var m = Nouveau();
        Assert.Equal("{\"r\":\"\"}", Appel(m, "actualiser"));
        // After a refresh: online, tt-pulse known at 1.2.0 but not installed, its logo turned into
        // a full site URL, its size equal to the served file, and one notes entry whose first
        // element is its version.
        var etat = m.etat();
        Assert.True((bool)etat["en_ligne"]);
        var pulse = Logiciel(m, "tt-pulse");
        Assert.Equal("1.2.0", pulse["derniere"]);
        Assert.Equal(false, pulse["installe"]);
        Assert.Equal(Site.Url + "tt-pulse/logo.png", pulse["logo"]);
        Assert.Equal(new FileInfo(Site.Www("tt-pulse/tt-pulse.exe")).Length, pulse["taille"]);
        Assert.Equal("1.2.0", ((object[])((List<object>)pulse["nouveautes"]).Single())[0]);
        Assert.Equal("2.0.1", Logiciel(m, "tt-table")["derniere"]);
        Assert.Equal(true, Logiciel(m, "tt-coach")["bientot"]);
        // The catalogue is saved in the manager's folder for later starts.
        Assert.True(File.Exists(Path.Combine(Dossier, "catalogue.json")));

        // A damaged list keeps the old one; no site at all is told apart.
        File.WriteAllText(Site.Www("catalogue.json"), "{\"logiciels\": []}");
        // An empty list fails validation, so the three known entries stay.
        Assert.Equal("Liste des logiciels reçue abîmée : l'ancienne est gardée", m.actualiser());
        Assert.Equal(3, Logiciels(m).Count);
        // With the site stopped the answer is SANS_RESEAU and en_ligne turns false.
        Site.Dispose();
        Assert.Equal(Manager.SANS_RESEAU, m.actualiser());
        Assert.False((bool)m.etat()["en_ligne"]);
        // The saved list is read back at the next start.
        Assert.Equal(3, Logiciels(Nouveau()).Count);
    }

    [Fact]
    public void Job5_InstalleEtMetAJourUnLogiciel()
    {
        var m = Nouveau();
        // actualiser must come first so the catalogue knows tt-pulse.
        m.actualiser();
        Installer(m, "tt-pulse");
        var exe = Path.Combine(Dossier, "TT Pulse", "TT Pulse.exe");
        Assert.Equal("1.2.0", Installation.VersionExe(exe));
        Assert.True(File.Exists(Path.Combine(Bureau, "TT Pulse.lnk")));
        Assert.True(File.Exists(Path.Combine(Menu, "TT Pulse.lnk")));
        Assert.Equal("1.2.0", Logiciel(m, "tt-pulse")["version"]);
        Assert.Equal(false, Logiciel(m, "tt-pulse")["maj"]);

        // After 1.3.0 is published and refreshed, maj is true and the notes hold only 1.3.0.
        Site.Publier("tt-pulse", "1.3.0");
        m.actualiser();
        var pulse = Logiciel(m, "tt-pulse");
        Assert.Equal(true, pulse["maj"]);
        Assert.Equal("1.3.0", ((object[])((List<object>)pulse["nouveautes"]).Single())[0]);
        // Shortcuts are not brought back by an update.
        File.Delete(Path.Combine(Bureau, "TT Pulse.lnk"));
        // A running program is held open without sharing.
        using (new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            // tout_mettre_a_jour answers at once; the locked exe makes the job record a failure as
            // history entry 2.
            Assert.Equal("{\"r\":\"\"}", Appel(m, "tout_mettre_a_jour"));
            Assert.Equal("Fermez TT Pulse pour le mettre à jour", Attendre(m, 2)["message"]);
        }
        // Once the lock is released the update succeeds as entry 3, the exe reports 1.3.0 and the
        // deleted desktop shortcut stays deleted.
        Assert.Equal("{\"r\":\"\"}", Appel(m, "mettre_a_jour", "tt-pulse"));
        var entree = Attendre(m, 3);
        Assert.Equal(true, entree["reussi"]);
        Assert.Equal("mise à jour", entree["action"]);
        Assert.Equal("1.3.0", Installation.VersionExe(exe));
        Assert.False(File.Exists(Path.Combine(Bureau, "TT Pulse.lnk")));

        // Already up to date, then a version file whose signature was altered.
        m.installer("tt-pulse");
        Assert.Equal("TT Pulse est déjà à jour", Attendre(m, 4)["message"]);
        var version = File.ReadAllText(Site.Www("tt-table/version.json"));
        // Index just past the opening quote of the signature value: the key, colon, space and
        // quote span 14 characters; flipping that digit between 0 and 1 breaks the signature
        // without changing the JSON shape.
        int i = version.IndexOf("\"signature\": \"") + 14;
        File.WriteAllText(Site.Www("tt-table/version.json"), version.Substring(0, i) + (version[i] == '0' ? '1' : '0') + version.Substring(i + 1));
        m.installer("tt-table");
        Assert.Equal("mise à jour non signée", Attendre(m, 5)["message"]);
        // History is newest first; every attempt, failed or not, is kept and written to
        // historique.json.
        Assert.Equal(new[] { "TT Table", "TT Pulse", "TT Pulse", "TT Pulse", "TT Pulse" },
            Historique(m).Select(h => ((Dico)h)["nom"]));
        Assert.Contains("TT Table", File.ReadAllText(Path.Combine(Dossier, "historique.json")));
    }

    [Fact]
    public void Job6_OuvreUnLogicielInstalle()
    {
        var m = Nouveau();
        m.actualiser();
        // Before installation ouvrir refuses; afterwards it launches the installed exe with no
        // arguments.
        Assert.Equal("Ce logiciel n'est pas installé", m.ouvrir("tt-pulse"));
        Installer(m, "tt-pulse");
        Assert.Equal("{\"r\":\"\"}", Appel(m, "ouvrir", "tt-pulse"));
        Assert.Equal(Path.Combine(Dossier, "TT Pulse", "TT Pulse.exe"), Lances.Single().exe);
        Assert.Empty(Lances.Single().args);
    }

    [Fact]
    public void Job7_Desinstalle()
    {
        var m = Nouveau();
        m.actualiser();
        Installer(m, "tt-pulse");
        // EstOuvert is swapped to act as a running program: while true the uninstall is refused;
        // once false, the folder, both shortcuts and the installed flag go.
        Manager.EstOuvert = _ => true;
        Assert.Equal("{\"r\":\"Fermez TT Pulse pour le désinstaller\"}", Appel(m, "desinstaller", "tt-pulse"));
        Manager.EstOuvert = _ => false;
        Assert.Equal("{\"r\":\"\"}", Appel(m, "desinstaller", "tt-pulse"));
        Assert.False(Directory.Exists(Path.Combine(Dossier, "TT Pulse")));
        Assert.False(File.Exists(Path.Combine(Bureau, "TT Pulse.lnk")));
        Assert.False(File.Exists(Path.Combine(Menu, "TT Pulse.lnk")));
        Assert.Equal(false, Logiciel(m, "tt-pulse")["installe"]);
    }

    [Fact]
    public void Job8_RegleEtGardeLesReglages()
    {
        var m = Nouveau();
        m.actualiser();
        Installer(m, "tt-pulse");
        // Turning bureau off removes the existing desktop shortcut at once and leaves the menu
        // one.
        Assert.Equal("{\"r\":\"\"}", Appel(m, "regler", "bureau", false));
        Assert.False(File.Exists(Path.Combine(Bureau, "TT Pulse.lnk")));
        Assert.True(File.Exists(Path.Combine(Menu, "TT Pulse.lnk")));
        // windows on writes a Run value under the test's key: the quoted installed exe path
        // followed by --demarrage.
        Assert.Equal("{\"r\":\"\"}", Appel(m, "regler", "windows", true));
        using (var cle = Registry.CurrentUser.OpenSubKey(Installation.CleDemarrage))
            Assert.Equal("\"" + Path.Combine(Dossier, "TT Manager.exe") + "\" --demarrage", cle.GetValue("TT Manager"));
        Assert.Equal("{\"r\":\"\"}", Appel(m, "regler", "windows", false));
        Assert.False(Installation.DemarreAvecWindows());
        Assert.Equal("{\"r\":\"Réglage inconnu\"}", Appel(m, "regler", "couleur", true));
        // A fresh manager reads the stored settings back from its folder.
        var reglages = (Dictionary<string, bool>)Nouveau().etat()["reglages"];
        Assert.False(reglages["bureau"]);
        Assert.True(reglages["menu"]);
        Assert.False(reglages["windows"]);
    }

    [Fact]
    public void Job9_CopieLeChemin()
    {
        var m = Nouveau();
        // copier_dossier hands the manager folder to the window's clipboard; a failed copy is
        // reported as a busy clipboard.
        Assert.Equal("{\"r\":\"\"}", Appel(m, "copier_dossier"));
        Assert.Equal(Dossier, Fenetre.Copie);
        Fenetre.CopieReussie = false;
        Assert.Equal("{\"r\":\"Presse-papiers occupé, réessayez\"}", Appel(m, "copier_dossier"));
    }

    [Fact]
    public void Job10_ReprendLesCopiesTrouveesAilleurs()
    {
        // A stray copy under racine with its settings file and one unrelated file;
        // DossiersHabituels points the search there.
        var racine = NouveauDossier();
        var ailleurs = Path.Combine(racine, "Jeux", "TT Pulse");
        Directory.CreateDirectory(ailleurs);
        File.Copy(Site.Www("tt-pulse/tt-pulse.exe"), Path.Combine(ailleurs, "TT Pulse.exe"));
        File.WriteAllText(Path.Combine(ailleurs, "live.ini"), "[live]");
        File.WriteAllText(Path.Combine(ailleurs, "autre.txt"), "reste");
        Manager.DossiersHabituels = () => new List<string> { racine };
        var m = Nouveau();
        // Ouverture finds the copy and reports its name and version, but the search is not yet
        // counted as done.
        m.Ouverture();
        var existant = (Dico)((List<object>)m.etat()["existants"]).Single();
        Assert.Equal("TT Pulse", existant["nom"]);
        Assert.Equal("1.2.0", existant["version"]);
        Assert.False(m.RechercheFaite);

        // Taking it over brings only the exe and live.ini into the manager's folder, removes the
        // exe from its old place and adds the desktop shortcut.
        Assert.Equal("{\"r\":\"\"}", Appel(m, "reprendre_existants", new object[] { new object[] { "tt-pulse" } }));
        var pulse = Path.Combine(Dossier, "TT Pulse");
        Assert.True(File.Exists(Path.Combine(pulse, "TT Pulse.exe")));
        Assert.Equal("[live]", File.ReadAllText(Path.Combine(pulse, "live.ini")));
        Assert.False(File.Exists(Path.Combine(pulse, "autre.txt")));
        Assert.False(File.Exists(Path.Combine(ailleurs, "TT Pulse.exe")));
        Assert.True(File.Exists(Path.Combine(Bureau, "TT Pulse.lnk")));
        // The copy taken over is offered its check, and the search is not made again.
        Assert.Equal(true, Logiciel(m, "tt-pulse")["maj"]);
        // A new manager reads RechercheFaite and the check list back; the throwing search seam
        // shows Ouverture does not search again.
        var suivant = Nouveau();
        Assert.True(suivant.RechercheFaite);
        Assert.Contains("tt-pulse", suivant.AVerifier);
        Manager.DossiersHabituels = () => throw new InvalidOperationException("recherche refaite");
        suivant.Ouverture();

        // Ignored copies also conclude the search.
        var autre = Nouveau(NouveauDossier());
        autre.Existants["tt-table"] = "ailleurs";
        Assert.Equal("{\"r\":\"\"}", Appel(autre, "ignorer_existants"));
        Assert.True(autre.RechercheFaite);
        Assert.Empty((List<object>)autre.etat()["existants"]);
    }

    [Fact]
    public void Job11_VerifieEnArrierePlan()
    {
        var m = Nouveau();
        m.actualiser();
        Installer(m, "tt-pulse");
        Site.Publier("tt-pulse", "1.3.0");
        // The start-up check alerts and downloads nothing.
        Assert.True(m.Verifier(false));
        Assert.Equal("Mise à jour disponible : TT Pulse 1.3.0", Fenetre.Notices.Single());
        Assert.Single(Historique(m));
        // The hourly loop downloads it, and announces it only once.
        int attentes = 0;
        // Each wait must be an hour; the second one throws to leave Boucle, so the loop runs until
        // then.
        Manager.Dormir = ms => { Assert.Equal(3600000, ms); if (++attentes == 2) throw new OperationCanceledException(); };
        Assert.Throws<OperationCanceledException>(() => m.Boucle());
        Assert.Equal("1.3.0", Attendre(m, 2)["version"]);
        Assert.Single(Fenetre.Notices);
    }

    [Fact]
    public void Job12_LePontAppelleLesMethodesDeLaPage()
    {
        var m = Nouveau();
        // Verifier, though callable from the tests, is unknown to the bridge.
        Assert.Equal("{\"erreur\":\"Méthode inconnue : Verifier\"}", Appel(m, "Verifier"));
        // Arguments are typed and counted: a string for a bool, one argument of two, or a list
        // holding a number instead of ids each give an erreur naming the method.
        Assert.Equal("{\"erreur\":\"regler : argument 2 invalide\"}", Appel(m, "regler", "bureau", "oui"));
        Assert.Equal("{\"erreur\":\"regler : 1 argument(s) reçu(s)\"}", Appel(m, "regler", "bureau"));
        Assert.Equal("{\"erreur\":\"reprendre_existants : argument 1 invalide\"}",
            Appel(m, "reprendre_existants", new object[] { new object[] { 1 } }));
        // installer_manager(dossier, bureau = true, menu = true): the optional ones may be left out.
        m.Bienvenue = true;
        // Given only the folder, the call reaches the path check.
        Assert.Equal("{\"r\":\"Choisissez un dossier complet (par exemple C:\\\\...)\"}", Appel(m, "installer_manager", "relatif"));
        // etat answers through the bridge too, starting with the version set by Essai.
        Assert.StartsWith("{\"r\":{\"version\":\"1.0.0\"", Appel(m, "etat"));
    }
}
