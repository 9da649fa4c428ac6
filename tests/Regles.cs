using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;

using Dico = System.Collections.Generic.Dictionary<string, object>;

/// <summary>The rules that the jobs rest on.</summary>
public class Regles : Essai
{
    /// <summary>
    /// A valid catalogue entry left without its closing brace, so a test can append fields before
    /// closing it; the refusals below rely on an appended duplicate key replacing the earlier
    /// value.
    /// </summary>
    const string PULSE = "{\"id\":\"tt-pulse\",\"nom\":\"TT Pulse\",\"produit\":\"TT Pulse\",\"exe\":\"TT Pulse.exe\",\"description\":\"d\","
        + "\"points\":[],\"logo\":\"l.png\",\"version\":\"v.json\",\"fichier\":\"p.exe\",\"reglages\":[\"live.ini\"]";

    /// <summary>
    /// DeserializeObject gives Dictionary&lt;string, object&gt; for objects and object[] for
    /// arrays, the shapes ValiderCatalogue receives.
    /// </summary>
    static object Json(string texte) => new JavaScriptSerializer().DeserializeObject(texte);

    /// <summary>
    /// Passes only if validation throws ArgumentException with exactly this message; another
    /// exception type or none fails the test.
    /// </summary>
    static void Refuse(string catalogue, string message) =>
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => Installation.ValiderCatalogue(Json(catalogue))).Message);

    [Fact]
    public void ValiderCatalogueAccepteLaBonneFormeEtRefuseLeReste()
    {
        // Two entries pass, a full one and a 'bientot' one carrying only display fields (no
        // produit, exe, version, fichier or reglages), and they come back in catalogue order.
        var valides = Installation.ValiderCatalogue(Json("{\"logiciels\":[" + PULSE + "},"
            + "{\"id\":\"b\",\"nom\":\"B\",\"bientot\":true,\"description\":\"d\",\"points\":[],\"logo\":\"b/l.png\"}]}"));
        Assert.Equal(new[] { "tt-pulse", "b" }, valides.Select(l => l["id"]));

        // An empty list and a top-level array both count as a missing list.
        Refuse("{\"logiciels\":[]}", "catalogue : liste « logiciels » absente");
        Refuse("[1]", "catalogue : liste « logiciels » absente");
        Refuse("{\"logiciels\":[1]}", "catalogue : un logiciel n'est pas un objet");
        // The id is judged first: with every other field absent, the message still names the id.
        Refuse("{\"logiciels\":[{\"id\":\"A b\"}]}", "catalogue : id invalide ('A b')");
        Refuse("{\"logiciels\":[" + PULSE + "}," + PULSE + "}]}", "tt-pulse : id en double");
        // A 'bientot' entry must not carry an exe; the field is refused when present, not only
        // when absent.
        Refuse("{\"logiciels\":[{\"id\":\"b\",\"bientot\":true,\"nom\":\"B\",\"exe\":\"B.exe\",\"description\":\"d\",\"points\":[],\"logo\":\"l.png\"}]}",
            "b : champ « exe » invalide ou absent");
        // bientot must be a JSON boolean; the number 1 is refused.
        Refuse("{\"logiciels\":[{\"id\":\"b\",\"bientot\":1}]}", "b : champ « bientot » invalide ou absent");
        Refuse("{\"logiciels\":[" + PULSE.Replace(",\"reglages\":[\"live.ini\"]", "") + "}]}", "tt-pulse : champ « reglages » invalide ou absent");
        // With produit and exe still TT Pulse, changing nom alone or exe alone is refused.
        Refuse("{\"logiciels\":[" + PULSE + ",\"nom\":\"TT Table\"}]}", "tt-pulse : champ « nom » invalide ou absent");
        Refuse("{\"logiciels\":[" + PULSE + ",\"exe\":\"Pulse.exe\"}]}", "tt-pulse : champ « exe » invalide ou absent");
        // Even when nom, produit and exe agree, CON is refused, a name Windows reserves for a
        // device.
        Refuse("{\"logiciels\":[" + PULSE + ",\"nom\":\"CON\",\"produit\":\"CON\",\"exe\":\"CON.exe\"}]}", "tt-pulse : champ « nom » invalide ou absent");
        // A '..' inside a segment of fichier is refused although it is not a parent reference on
        // its own; a logo leaving its folder and a reglages name with a slash are refused too.
        Refuse("{\"logiciels\":[" + PULSE + ",\"fichier\":\"a..b/p.exe\"}]}", "tt-pulse : champ « fichier » invalide ou absent");
        Refuse("{\"logiciels\":[" + PULSE + ",\"logo\":\"../l.png\"}]}", "tt-pulse : champ « logo » invalide ou absent");
        Refuse("{\"logiciels\":[" + PULSE + ",\"reglages\":[\"a/b.ini\"]}]}", "tt-pulse : champ « reglages » invalide ou absent");
    }

    [Fact]
    public void ComparerEtNouveautesEntre()
    {
        // Versions compare number by number: 10 beats 9 where text order would not, an extra .0
        // makes a version greater, leading zeros are ignored, and a negative part throws
        // FormatException.
        Assert.True(Installation.Comparer("1.10", "1.9") > 0);
        Assert.True(Installation.Comparer("1.2.0", "1.2") > 0);
        Assert.Equal(0, Installation.Comparer("01.2", "1.2"));
        Assert.Throws<FormatException>(() => Installation.Comparer("1.-2", "1"));

        var notes = new[] { "1.1", "1.2", "1.3", "1.4", "1.5" }.ToDictionary(v => v, v => new List<string> { "n" + v });
        // Notes run after the installed version up to and including the newest, newest first: from
        // 1.2 to 1.4 gives 1.4 then 1.3; with nothing installed only the newest's own notes
        // return, and with no newest none.
        Assert.Equal(new[] { "1.4", "1.3" }, Installation.NouveautesEntre(notes, "1.2", "1.4").Select(p => p.Key));
        Assert.Equal(new[] { "1.4" }, Installation.NouveautesEntre(notes, null, "1.4").Select(p => p.Key));
        Assert.Empty(Installation.NouveautesEntre(notes, "1.2", null));
    }

    [Fact]
    public void SigneeRefuseSignatureVersionOuProduitAlteres()
    {
        // Signee is not public, so it is fetched by reflection; Invoke would wrap a thrown
        // exception, so each false below must be a returned value.
        var signee = typeof(Installation).GetMethod("Signee", BindingFlags.Static | BindingFlags.NonPublic);
        bool Signee(Dico i, string produit) => (bool)signee.Invoke(null, new object[] { i, produit, Site.Cle });
        var info = (Dico)Json(File.ReadAllText(Site.Www("tt-pulse/version.json")));
        Assert.True(Signee(info, "TT Pulse"));
        // The product name is part of what is checked: the same file fails for TT Table.
        Assert.False(Signee(info, "TT Table"));
        var s = (string)info["signature"];
        // A changed first signature digit, another version, a non-numeric version or a null sha256
        // each fail, and a null info yields false.
        Assert.False(Signee(new Dico(info) { ["signature"] = (s[0] == '0' ? "1" : "0") + s.Substring(1) }, "TT Pulse"));
        Assert.False(Signee(new Dico(info) { ["version"] = "1.2.1" }, "TT Pulse"));
        Assert.False(Signee(new Dico(info) { ["version"] = "1.2.x" }, "TT Pulse"));
        Assert.False(Signee(new Dico(info) { ["sha256"] = null }, "TT Pulse"));
        Assert.False(Signee(null, "TT Pulse"));
    }

    [Fact]
    public void TelechargerVerifieRefuseUneEmpreinteFausseEtUnFichierTropGros()
    {
        // An entry carrying just the product and the version and file paths under the site URL is
        // enough for a download.
        var logiciel = new Dico { { "produit", "TT Pulse" }, { "version", "tt-pulse/version.json" }, { "fichier", "tt-pulse/tt-pulse.exe" } };
        var info = (Dico)Json(File.ReadAllText(Site.Www("tt-pulse/version.json")));
        // Without the last argument the version information is fetched from the site; the result
        // pairs its version with bytes equal to the served file.
        var (version, contenu) = Installation.TelechargerVerifie(Site.Url, logiciel, Site.Cle, null, () => false);
        Assert.Equal("1.2.0", version);
        Assert.Equal(File.ReadAllBytes(Site.Www("tt-pulse/tt-pulse.exe")), contenu);
        // A wrong sha256 makes the bytes fail their check, reported as an incomplete download.
        var faux = new Dico(info) { ["sha256"] = new string('0', 64) };
        Assert.Equal("téléchargement incomplet", Assert.Throws<Refuse>(() =>
            Installation.TelechargerVerifie(Site.Url, logiciel, Site.Cle, null, () => false, faux)).Message);
        // A declared size of 100 bytes is below the served file, so reading stops with a too-big
        // error.
        var petit = new Dico(info) { ["taille"] = 100 };
        Assert.Equal("téléchargement trop gros", Assert.Throws<Refuse>(() =>
            Installation.TelechargerVerifie(Site.Url, logiciel, Site.Cle, null, () => false, petit)).Message);
        // When the cancel callback returns true, Annule is thrown rather than Refuse.
        Assert.Throws<Annule>(() => Installation.TelechargerVerifie(Site.Url, logiciel, Site.Cle, null, () => true, info));
    }

    [Fact]
    public void GuillemetsSuitCommandLineToArgvW()
    {
        Assert.Equal("simple", Manager.Guillemets("simple"));
        Assert.Equal("\"\"", Manager.Guillemets(""));
        Assert.Equal("\"a b\"", Manager.Guillemets("a b"));
        // One backslash before a quote becomes two plus an escaping one: a\"b gives "a\\\"b".
        Assert.Equal("\"a\\\\\\\"b\"", Manager.Guillemets("a\\\"b"));
        // A trailing backslash is doubled only when closing quotes follow it; C:\a\ needs no
        // quotes and stays as it is.
        Assert.Equal("\"C:\\a b\\\\\"", Manager.Guillemets("C:\\a b\\"));
        Assert.Equal("C:\\a\\", Manager.Guillemets("C:\\a\\"));
    }

    [Fact]
    public void LireIniLitSectionsCommentairesEtValeurs()
    {
        // Lines starting with ; or # are skipped, keys match whatever their case, ':' and '=' both
        // separate, a repeated [reglages] section adds to the first, and a line with an empty key
        // changes nothing.
        File.WriteAllText(Path.Combine(Dossier, "manager.ini"), string.Join("\n",
            "; commentaire", "[reglages]", "BUREAU : off", "menu = peut-être", "# alerter = no", "= false",
            "[recherche]", "faite = 1", "[reglages]", "windows = yes", "windows = on",
            "[verification]", "a_verifier = tt-pulse ,,tt-table"));
        var m = Nouveau(base_: "http://127.0.0.1:9/");
        var reglages = (Dictionary<string, bool>)m.etat()["reglages"];
        Assert.False(reglages["bureau"]);
        // menu ends up true with an unrecognised value, and alerter stays true since its line is a
        // comment.
        Assert.True(reglages["menu"]);
        Assert.True(reglages["alerter"]);
        Assert.True(reglages["windows"]);
        Assert.True(m.RechercheFaite);
        // a_verifier splits on commas, trims spaces and drops empty items; the set's order is not
        // asserted.
        Assert.Equal(new[] { "tt-pulse", "tt-table" }, m.AVerifier.OrderBy(x => x));

        // A key before any section stops the reading.
        var autre = NouveauDossier();
        // bureau = false comes before any section, so reading stops there and even the later menu
        // = false is ignored: all five settings stay true.
        File.WriteAllText(Path.Combine(autre, "manager.ini"), "bureau = false\n[reglages]\nmenu = false\n");
        Assert.True(((Dictionary<string, bool>)Nouveau(autre, "http://127.0.0.1:9/").etat()["reglages"]).Values.Count(v => v) == 5);
    }

    [Fact]
    public void ChoisirDepartInstalleRelanceOuOuvre()
    {
        var installe = Path.Combine(Dossier, "TT Manager.exe");
        // With no folder, or a folder lacking TT Manager.exe, the answer is to install; once the
        // installed copy exists a stray copy relaunches it unless the flag is set, and the
        // installed copy itself just opens.
        Assert.Equal(("installer", (string)null), Manager.ChoisirDepart(Manager.Exe, null, false));
        Assert.Equal(("installer", (string)null), Manager.ChoisirDepart(Manager.Exe, Dossier, false));
        File.WriteAllText(installe, "installé");
        Assert.Equal(("relancer", installe), Manager.ChoisirDepart(Manager.Exe, Dossier, false));
        Assert.Equal(("ouvrir", installe), Manager.ChoisirDepart(Manager.Exe, Dossier, true));
        Assert.Equal(("ouvrir", installe), Manager.ChoisirDepart(installe, Dossier, false));
    }

    [Fact]
    public void InstallerManagerRefuseLesMauvaisDossiers()
    {
        // Sets the current folder to the test's own, so any path resolved against it stays there.
        Directory.SetCurrentDirectory(Dossier);
        Manager.Profil = @"C:\Users\essai";
        var m = Nouveau(base_: "http://127.0.0.1:9/");
        // Without Bienvenue set, installation is refused before the folder is looked at.
        Assert.Equal("TT Manager est déjà installé", m.installer_manager(@"C:\Users\essai\TT"));
        m.Bienvenue = true;
        // A relative path or null is refused; then the folder must lie in the profile: another
        // drive, a sibling whose name merely starts with the profile's (essaiX) and a UNC share
        // all fail.
        Assert.Equal("Choisissez un dossier complet (par exemple C:\\...)", m.installer_manager(@"Users\essai\TT"));
        Assert.Equal("Choisissez un dossier complet (par exemple C:\\...)", m.installer_manager(null));
        foreach (var ailleurs in new[] { @"D:\TT", @"C:\Users\essaiX\TT", @"//srv/partage/TT" })
            Assert.StartsWith("Choisissez un dossier dans votre dossier personnel", m.installer_manager(ailleurs));
        Assert.Equal("Installez d'abord TT Manager", m.terminer_installation(true));
        // With no executable path the self-install is refused, and none of these refusals launched
        // anything.
        Manager.Exe = null;
        Assert.Equal("Depuis les sources, TT Manager ne s'installe pas", m.installer_manager(@"C:\Users\essai\TT"));
        Assert.Empty(Lances);
    }

    [Fact]
    public void ReprendreRefuseUneCopieOuverteOuUnePlacePrise()
    {
        var logiciel = Installation.ValiderCatalogue(Json("{\"logiciels\":[" + PULSE + "}]}"))[0];
        var ailleurs = NouveauDossier();
        var exe = Path.Combine(ailleurs, "TT Pulse.exe");
        File.WriteAllText(exe, "copie");
        File.WriteAllText(Path.Combine(ailleurs, "live.ini"), "[live]");
        // Holding the exe with FileShare.None stands for a running copy, so the move is refused.
        using (new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal("Fermez TT Pulse pour le déplacer.", Assert.Throws<Refuse>(() => Installation.Reprendre(exe, logiciel, Dossier, new List<string>())).Message);
        // A settings file already at the target place is refused, and the source exe and its
        // live.ini are left untouched.
        Directory.CreateDirectory(Path.Combine(Dossier, "TT Pulse"));
        File.WriteAllText(Path.Combine(Dossier, "TT Pulse", "live.ini"), "déjà là");
        Assert.StartsWith("TT Pulse est déjà installé dans", Assert.Throws<Refuse>(() => Installation.Reprendre(exe, logiciel, Dossier, new List<string>())).Message);
        Assert.True(File.Exists(exe));
        Assert.Equal("[live]", File.ReadAllText(Path.Combine(ailleurs, "live.ini")));
    }

    [Fact]
    public void ChercherExistantsGardeLaCopieLaPlusRecente()
    {
        var catalogue = Installation.ValiderCatalogue(Json("{\"logiciels\":[" + PULSE + "}]}"));
        var racine = NouveauDossier();
        // Copies an exe into a folder under racine and returns its new path.
        string Poser(string dossier, string source)
        {
            var d = Path.Combine(racine, dossier);
            Directory.CreateDirectory(d);
            File.Copy(source, Path.Combine(d, "TT Pulse.exe"));
            return Path.Combine(d, "TT Pulse.exe");
        }
        // Ancienne gets the 1.2.0 build; after publishing 1.3.0, Recente and the Manager folder
        // get the newer one.
        var ancienne = Poser("Ancienne", Site.Www("tt-pulse/tt-pulse.exe"));
        Site.Publier("tt-pulse", "1.3.0");
        var recente = Poser(Path.Combine("Jeux", "Recente"), Site.Www("tt-pulse/tt-pulse.exe"));
        Poser(Path.Combine("Manager", "TT Pulse"), Site.Www("tt-pulse/tt-pulse.exe"));
        // Ancienne gets the latest write time, yet Recente is picked, so the choice follows the
        // file's version, not its date.
        File.SetLastWriteTimeUtc(ancienne, DateTime.UtcNow.AddDays(1));
        var trouves = Installation.ChercherExistants(new List<string> { racine }, catalogue, Path.Combine(racine, "Manager"));
        Assert.Equal(recente, trouves["tt-pulse"]);
    }

    [Fact]
    public void LHistoriqueGardeLesCinquanteDernieres()
    {
        // Seeds a full history, vieux 0 first; one new entry must push out the last one, so vieux
        // 48 ends the list.
        File.WriteAllText(Path.Combine(Dossier, "historique.json"), new JavaScriptSerializer().Serialize(
            Enumerable.Range(0, Manager.HISTORIQUE_MAX).Select(i => new Dico { { "nom", "vieux " + i } })));
        var m = Nouveau();
        // With nothing downloading, annuler answers with a message instead of failing.
        Assert.Equal("Aucun téléchargement en cours", m.annuler());
        m.actualiser();
        // installer returns at once; the entry appears when the background job ends, so the test
        // polls for it.
        m.installer("tt-table");
        Jusqua(() => (string)((Dico)Historique(m)[0])["nom"] == "TT Table", "pas d'entrée TT Table");
        var h = Historique(m);
        Assert.Equal(Manager.HISTORIQUE_MAX, h.Count);
        Assert.Equal("TT Table", ((Dico)h[0])["nom"]);
        Assert.Equal("vieux 48", ((Dico)h.Last())["nom"]);
    }
}
