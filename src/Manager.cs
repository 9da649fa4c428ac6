/*
 * Keeps a local folder of downloaded programs in step with a remote catalogue and answers the
 * page's calls, most of which return a message string that is empty on success. The constructor
 * loads settings from manager.ini and the catalogue and history from JSON files, then starts a
 * background worker that takes install and update tasks from a queue one at a time; page methods
 * add tasks and wake it. The catalogue, published version summaries, queue, current task, history,
 * settings and found copies are shared by the page, the worker and the periodic check thread, and
 * are read and swapped under _verrou, while file writes go through Ecrire under a second lock.
 * Demarrer decides at start whether to update the manager's own executable first, then runs a
 * one-time search for existing copies followed by an hourly check loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

using Dico = System.Collections.Generic.Dictionary<string, object>;

class Manager
{
    /// <summary>
    /// Remote root for catalogue.json, logos and captures; etat appends relative names to it
    /// directly, so it must end with a slash.
    /// </summary>
    public const string BASE = "https://editeur.example/logiciel/";
    /// <summary>
    /// Parses 64 hex characters, two per byte, into a 32-byte key; the constructor uses it when no
    /// key is passed, and it is handed to every signed version check and download.
    /// </summary>
    public static readonly byte[] CLE_PUBLIQUE = Enumerable.Range(0, 32).Select(i =>
        Convert.ToByte("a58eb1d168376d5134752aee3a6e1b422a03a0d527c67341076ce72ccc2d7a6f".Substring(2 * i, 2), 16)).ToArray();

    /// <summary>
    /// Read from the assembly file; "0.0.0" when unreadable, which makes MettreAJourManager skip
    /// self-updating.
    /// </summary>
    public static string VERSION = Installation.VersionExe(
        System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "0.0.0";
    /// <summary>
    /// The running executable: installer_manager copies it and MettreAJourManager replaces it.
    /// </summary>
    public static string Exe = Process.GetCurrentProcess().MainModule.FileName;

    /// <summary>
    /// Seconds between checks in Boucle, converted to milliseconds for Dormir.
    /// </summary>
    public const int INTERVALLE_MAJ = 3600;
    /// <summary>
    /// History keeps only the newest 50 entries, newest first.
    /// </summary>
    public const int HISTORIQUE_MAX = 50;
    /// <summary>
    /// Defaults for each setting; these keys are also the only names regler accepts and the only
    /// ones read from or written to manager.ini.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, bool> REGLAGES = new Dictionary<string, bool>
    {
        { "bureau", true }, { "menu", true }, { "rechercher", true },
        { "telecharger", true }, { "alerter", true }, { "windows", false },
    };

    public const string SANS_RESEAU = "Pas de connexion au site";

    /// <summary>
    /// Names of the public methods the page may call.
    /// </summary>
    public static readonly string[] METHODES_PAGE = {
        "etat", "actualiser", "installer", "mettre_a_jour", "tout_mettre_a_jour",
        "annuler", "ouvrir", "ouvrir_dossier", "desinstaller", "regler",
        "copier_dossier", "reprendre_existants", "ignorer_existants",
        "installer_manager", "terminer_installation", "choisir_dossier",
    };

    // Dans les tests, on remplace ce qui ouvre réellement des fenêtres ou
    // touche l'autre exécutable.
    public static Action<string, string[]> LancerExe = (exe, arguments) =>
    {
        // Each argument is quoted by Guillemets and all are joined by single spaces into one
        // command line.
        var info = new ProcessStartInfo(exe, string.Join(" ", arguments.Select(Guillemets)));
        info.UseShellExecute = false;
        // The child starts in its own folder rather than in this process's current directory.
        info.WorkingDirectory = Path.GetDirectoryName(exe);
        // The handle is released at once; the child is not waited for.
        Process.Start(info)?.Dispose();
    };
    /// <summary>
    /// Replaceable so tests do not actually sleep for an hour.
    /// </summary>
    public static Action<int> Dormir = Thread.Sleep;
    internal static Action<string, byte[]> RemplacerExe = Installation.RemplacerExeLance;
    /// <summary>
    /// Milliseconds Demarrer waits after a self-update before deleting the previous executable.
    /// </summary>
    internal static int DelaiEffacement = 10000;
    internal static Func<string, bool> EstOuvert = Installation.EstOuvert;
    internal static Func<List<string>> DossiersHabituels = Installation.DossiersHabituels;
    internal static Func<List<string>, List<Dico>, string,
        Dictionary<string, string>> ChercherExistants = Installation.ChercherExistants;
    /// <summary>
    /// Dotted numbers of 1 to 9 digits per part, e.g. "1.10.3"; rejects "", "1.", "v1"; \z also
    /// rejects a trailing newline that $ would allow.
    /// </summary>
    private static readonly Regex VERSION_OK = new Regex(@"^[0-9]{1,9}(\.[0-9]{1,9})*\z");

    // Les arguments passés au processus fils sont rangés à la main : on ne sait
    // pas comment chaque programme les relit (ceux de .NET suivent les règles
    // de CommandLineToArgvW).
    internal static string Guillemets(string a)
    {
        // Plain arguments pass unchanged; an empty string is still quoted so it survives as an
        // empty argument.
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return a;
        var sb = new StringBuilder("\"");
        // Counts the current run of backslashes: before a quote they are doubled plus one to
        // escape it, elsewhere they stay as typed. For a\"b the output is "a\\\"b", which reads
        // back as a\"b.
        int barres = 0;
        foreach (char c in a)
        {
            if (c == '\\') { barres++; continue; }
            sb.Append('\\', c == '"' ? 2 * barres + 1 : barres).Append(c);
            barres = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: C:\my dir\
        // becomes "C:\my dir\\".
        return sb.Append('\\', 2 * barres).Append('"').ToString();
    }
    /// <summary>
    /// Non-string and null values fail.
    /// </summary>
    internal static bool VersionOk(object v) { return v is string s && VERSION_OK.IsMatch(s); }
    /// <summary>
    /// Root that SousProfil requires installations to stay under.
    /// </summary>
    internal static string Profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // TT Manager ne vit pas dans le catalogue des logiciels : il se met à jour
    // à part.
    static readonly Dico LOGICIEL_MANAGER = new Dico
    {
        { "nom", "TT Manager" }, { "produit", "TT Manager" },
        { "exe", "TT Manager.exe" }, { "version", "manager-version.json" },
        { "fichier", "manager.exe" },
    };

    // Le nom et la version annoncés au site.
    static Manager()
    {
        // Set once per process, before any request leaves.
        Installation.Agent = "TT Manager/" + VERSION;
    }

    // Ce qui se lit d'une version publiée : le numéro, la taille et les notes
    // par version. Des notes illisibles sont simplement écartées.
    internal static Resume Resumer(Dico info)
    {
        // Each version's notes are kept or dropped on their own: a key failing VersionOk, or a
        // list holding any non-string, removes only that entry.
        var nouveautes = new Dictionary<string, List<string>>();
        object notes;
        if (info.TryGetValue("nouveautes", out notes) && notes is Dico tous)
            foreach (var paquet in tous)
                if (VersionOk(paquet.Key) && paquet.Value is IList lignes
                    && lignes.Cast<object>().All(x => x is string))
                    nouveautes[paquet.Key] = lignes.Cast<string>().ToList();
        object octets;
        info.TryGetValue("taille", out octets);
        // Size is accepted as a positive int or long; zero, negatives, a missing key or any other
        // number type give null.
        long? taille = octets is int n && n > 0 ? (long?)n
                     : octets is long g && g > 0 ? (long?)g : null;
        return new Resume
        {
            Version = (string)info["version"],
            Taille = taille,
            Nouveautes = nouveautes,
        };
    }

    /// <summary>
    /// True from the moment MettreAJourManager publishes MajManager until it sets Relancer after
    /// replacing the executable; false again if the update fails and MajManager is cleared.
    /// </summary>
    internal bool MajEnCours
    {
        get { lock (_verrou) return MajManager != null && Relancer == null; }
    }

    readonly string dossier;
    readonly string base_;
    readonly string bureau;
    readonly string menu;
    readonly byte[] cle;
    readonly Dictionary<string, bool> reglages;
    /// <summary>
    /// Persisted as [recherche] faite; once true, Ouverture no longer searches for existing copies.
    /// </summary>
    internal bool RechercheFaite;
    /// <summary>
    /// Ids of adopted copies whose next install must be verified; persisted as a comma list and
    /// removed by Verifiee.
    /// </summary>
    internal HashSet<string> AVerifier;
    /// <summary>
    /// Only ever replaced by a new list, never changed in place, so a reference taken under the
    /// lock can be iterated outside it.
    /// </summary>
    List<Dico> catalogue;
    List<object> historique;
    /// <summary>
    /// False after a failed catalogue fetch, true after any reachable one.
    /// </summary>
    bool enLigne;
    /// <summary>
    /// Null when the worker is idle; otherwise id, name, version and the recu/total progress
    /// written by Progression.
    /// </summary>
    Dico enCours;
    /// <summary>
    /// Volatile because the worker's cancel callback reads it without the lock.
    /// </summary>
    volatile bool _annule;
    /// <summary>
    /// Version and percentage shown while the manager updates itself; null otherwise.
    /// </summary>
    internal Dico MajManager;

    /// <summary>
    /// Guards shared state and is also the monitor the worker waits on for new tasks.
    /// </summary>
    readonly object _verrou = new object();
    /// <summary>
    /// Serialises Ecrire so two threads never share the same .tmp file.
    /// </summary>
    readonly object _ecriture = new object();
    /// <summary>
    /// Replaced wholesale by actualiser, like catalogue, so etat can read it without copying.
    /// </summary>
    Dictionary<string, Resume> infos = new Dictionary<string, Resume>();
    /// <summary>
    /// FIFO queue; only the worker removes its head.
    /// </summary>
    readonly List<Tache> file = new List<Tache>();
    // Le dernier état lu de chaque exécutable : gardé tant qu'il est en cours
    // d'installation.
    readonly ConcurrentDictionary<string, (bool present, string version)> _vu =
        new ConcurrentDictionary<string, (bool, string)>();
    /// <summary>
    /// Per id, the time in Maintenant seconds of the last process probe and its result.
    /// </summary>
    internal readonly ConcurrentDictionary<string, (double quand, bool ouvert)> _ouverts =
        new ConcurrentDictionary<string, (double, bool)>();
    /// <summary>
    /// (id, version) pairs already announced; memory only, so the set starts empty at every launch.
    /// </summary>
    readonly HashSet<(string, string)> _signalees = new HashSet<(string, string)>();
    // Les copies trouvées ailleurs, par identifiant de logiciel, en attente
    // d'une décision.
    internal Dictionary<string, string> Existants = new Dictionary<string, string>();
    // Les racines où ces copies ont été cherchées.
    internal List<string> Racines = new List<string>();

    /// <summary>
    /// A missing or unreadable catalogue or history gives an empty list instead of failing; the
    /// worker thread starts last, once every field is set, and being a background thread it does
    /// not keep the process alive.
    /// </summary>
    public Manager(string dossier, string base_ = BASE, byte[] cle = null,
                   string bureau = null, string menu = null)
    {
        this.dossier = Complet(dossier);
        this.base_ = base_;
        this.cle = cle ?? CLE_PUBLIQUE;
        this.bureau = bureau ?? Installation.DossierBureau();
        this.menu = menu ?? Installation.DossierMenu();
        var ini = LireIni();
        reglages = ini.reglages;
        RechercheFaite = ini.recherche;
        AVerifier = ini.aVerifier;

        try
        {
            catalogue = Installation.ValiderCatalogue(new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(dossier, "catalogue.json"), Encoding.UTF8)));
        }
        catch (Exception e) when (Fichier(e) || e is ArgumentException || e is InvalidOperationException)
        {
            catalogue = new List<Dico>();
        }

        try
        {
            // History must be a JSON array; an object or null fails the cast and gives an empty
            // history.
            historique = ((object[])new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(dossier, "historique.json"), Encoding.UTF8))).ToList();
        }
        catch (Exception e) when (Fichier(e) || e is ArgumentException
            || e is InvalidOperationException || e is InvalidCastException
            || e is ArgumentNullException)
        {
            historique = new List<object>();
        }

        new Thread(Travailler) { IsBackground = true, Name = "téléchargements" }.Start();
    }

    /// <summary>
    /// The file errors that callers turn into messages rather than crashes.
    /// </summary>
    static bool Fichier(Exception e) { return e is IOException || e is UnauthorizedAccessException; }
    /// <summary>
    /// Monotonic seconds, unaffected by changes to the wall clock.
    /// </summary>
    static double Maintenant() { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }

    /// <summary>
    /// Content is compared first; a failed read such as a missing file just leads to writing.
    /// UnauthorizedAccess and External exceptions are rethrown as IOException so callers need catch
    /// only that; the file is written as UTF-8 without BOM.
    /// </summary>
    void Ecrire(string nom, string texte)
    {
        string chemin = Path.Combine(dossier, nom);
        // Écrit à côté puis remplacé : une écriture coupée ne laisse pas un
        // fichier à moitié. Un contenu identique n'est pas réécrit.
        lock (_ecriture)
        {
            try { if (File.ReadAllText(chemin, Encoding.UTF8) == texte) return; }
            catch (Exception e) when (Fichier(e)) { }
            try
            {
                Directory.CreateDirectory(dossier);
                var brouillon = chemin + ".tmp";
                File.WriteAllText(brouillon, texte, new UTF8Encoding(false));
                Installation.Remplacer(brouillon, chemin);
            }
            catch (Exception e) when (!(e is IOException) && (e is UnauthorizedAccessException
                || e is ExternalException))
            { throw new IOException(e.Message, e); }
        }
    }

    (Dictionary<string, bool> reglages, bool recherche, HashSet<string> aVerifier) LireIni()
    {
        // Missing file gives all defaults, no search done and nothing to verify.
        var sections = new Dictionary<string, Dictionary<string, string>>();
        try
        {
            Dictionary<string, string> courante = null;
            foreach (var brut in File.ReadAllLines(Path.Combine(dossier, "manager.ini"), Encoding.UTF8))
            {
                var ligne = brut.Trim();
                if (ligne.Length == 0 || ligne[0] == '#' || ligne[0] == ';') continue;
                // "[]" is too short to name a section; a repeated section name adds to the earlier
                // one.
                if (ligne[0] == '[' && ligne.EndsWith("]") && ligne.Length > 2)
                {
                    var nom = ligne.Substring(1, ligne.Length - 2);
                    if (!sections.TryGetValue(nom, out courante))
                        sections[nom] = courante = new Dictionary<string, string>();
                    continue;
                }
                // Reading stops entirely at the first key before any section; sections already
                // read are kept.
                if (courante == null) break;  // clé avant toute section : on s'arrête
                // Splits on the first '=' or ':'; keys are trimmed and lowercased, values trimmed,
                // so "Bureau : Off" gives bureau = Off. Lines with no separator or starting with
                // one are ignored.
                int p = ligne.IndexOfAny(new[] { '=', ':' });
                if (p > 0) courante[ligne.Substring(0, p).Trim().ToLowerInvariant()]
                               = ligne.Substring(p + 1).Trim();
            }
        }
        catch (Exception e) when (Fichier(e)) { }
        // Values are matched case-insensitively; any other text falls back to the default.
        bool Vrai(string section, string nom, bool defaut)
        {
            if (!sections.TryGetValue(section, out var s) || !s.TryGetValue(nom, out var v))
                return defaut;
            switch (v.ToLowerInvariant())
            {
                case "yes": case "true": case "on": case "1": return true;
                case "off": case "no": case "false": case "0": return false;
                default: return defaut;
            }
        }
        // Only keys known in REGLAGES are read; unknown keys in the file are dropped and disappear
        // at the next write.
        Dictionary<string, bool> reglages = REGLAGES.ToDictionary(p => p.Key,
            p => Vrai("reglages", p.Key, p.Value));
        // Les copies reprises dont l'installation reste à vérifier.
        sections.TryGetValue("verification", out var verif);
        // "a, b" gives {"a", "b"}.
        var aVerifier = new HashSet<string>(verif != null && verif.TryGetValue("a_verifier", out var liste)
            ? liste.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
            : Enumerable.Empty<string>());
        return (reglages, Vrai("recherche", "faite", false), aVerifier);
    }

    void EcrireIni() { Ecrire("manager.ini", TexteIni(reglages, RechercheFaite, AVerifier)); }
    /// <summary>
    /// Produces text LireIni reads back; ids are sorted ordinally so the same set always yields the
    /// same text and Ecrire can skip rewriting. The verification section is omitted when empty.
    /// </summary>
    static string TexteIni(Dictionary<string, bool> reglages, bool rechercheFaite,
        ICollection<string> aVerifier = null)
    {
        var sb = new StringBuilder("[reglages]\n");
        foreach (var p in reglages) sb.Append(p.Key).Append(" = ").Append(p.Value ? "true" : "false").Append('\n');
        sb.Append("\n[recherche]\nfaite = ").Append(rechercheFaite ? "true" : "false").Append("\n\n");
        if (aVerifier != null && aVerifier.Count > 0)
            sb.Append("[verification]\na_verifier = ")
              .Append(string.Join(",", aVerifier.OrderBy(x => x, StringComparer.Ordinal))).Append("\n\n");
        return sb.ToString();
    }

    /// <summary>
    /// Names must be keys of REGLAGES; any other throws.
    /// </summary>
    bool Reglage(string nom) { lock (_verrou) return reglages[nom]; }
    /// <summary>
    /// Path is &lt;dossier&gt;\&lt;nom&gt;\&lt;exe&gt;: the program's name doubles as its folder
    /// name.
    /// </summary>
    string CheminExe(Dico logiciel)
    { return Path.Combine(dossier, (string)logiciel["nom"], (string)logiciel["exe"]); }
    // Un logiciel annoncé sans être proposé : jamais téléchargé ni installé.
    static bool Bientot(Dico l)
    { return l.TryGetValue("bientot", out var b) && b is bool on && on; }
    /// <summary>
    /// Null for an unknown id or a program marked bientot; with duplicate ids the first entry wins.
    /// </summary>
    Dico Logiciel(string id)
    { lock (_verrou) return catalogue.FirstOrDefault(l => (string)l["id"] == id && !Bientot(l)); }

    // Crée ou retire les raccourcis d'un logiciel selon les réglages ; sans
    // précision, sur le Bureau et dans le menu Démarrer.
    void Raccourcis(Dico logiciel, params string[] quels)
    {
        // With no key given, both Bureau and menu; a key whose setting is on creates the link, off
        // removes it, and a null folder is skipped. UnauthorizedAccess becomes IOException for
        // callers.
        foreach (var cle in quels.Length != 0 ? quels : new[] { "bureau", "menu" })
        {
            string dossier = cle == "bureau" ? bureau : menu;
            if (dossier == null) continue;
            string lien = Path.Combine(dossier, (string)logiciel["nom"] + ".lnk");
            try
            {
                if (Reglage(cle)) Installation.CreerRaccourci(lien, CheminExe(logiciel));
                else Installation.SupprimerRaccourci(lien);
            }
            catch (UnauthorizedAccessException e)
            { throw new IOException(e.Message, e); }
        }
    }

    // L'interrogation des processus ne coûte pas grand-chose une à une, mais
    // l'onglet Logiciels en refait une à chaque moment où il regarde. Le
    // résultat se garde donc dix secondes.
    bool Ouvert(string id, string exe, bool sonder)
    {
        // With no cache entry the time is minus infinity, so the first probe always runs. Without
        // sonder the cached value, or false, is returned. Example: probed at 100 s, a call at 105
        // s reuses it, one at 110 s probes again.
        double quand;
        bool ouvert;
        if (!_ouverts.TryGetValue(id, out var vu)) { quand = double.NegativeInfinity; ouvert = false; }
        else { quand = vu.quand; ouvert = vu.ouvert; }
        if (sonder && Maintenant() - quand >= 10)
        {
            ouvert = EstOuvert(exe);
            _ouverts[id] = (Maintenant(), ouvert);
        }
        return ouvert;
    }

    /// <summary>
    /// Copies everything under the lock, then reads executables and probes processes outside it so
    /// the worker and other calls are not held up; the copies let the caller serialise the result
    /// while the worker changes the originals.
    /// </summary>
    public Dico etat()
    {
        List<Dico> logiciels;
        Dictionary<string, Resume> nouveautes;
        Dico enCours;
        List<object> file, historique;
        Dictionary<string, bool> reglages;
        Dictionary<string, string> existants;
        bool enLigne;
        Dico majManager;
        HashSet<string> aVerifier;
        lock (_verrou)
        {
            (logiciels, nouveautes) = (catalogue, infos);
            enCours = this.enCours == null ? null : new Dico(this.enCours);
            file = this.file.Select(t => (object)new Dico
                { { "id", t.Id }, { "nom", t.Nom }, { "version", t.Version } }).ToList();
            historique = this.historique.ToList();
            reglages = new Dictionary<string, bool>(this.reglages);
            existants = new Dictionary<string, string>(Existants);
            enLigne = this.enLigne;
            majManager = this.MajManager == null ? null : new Dico(this.MajManager);
            aVerifier = new HashSet<string>(AVerifier);
        }
        var reponse = new List<object>();
        foreach (var logiciel in logiciels)
        {
            var id = (string)logiciel["id"];
            // Pendant son installation, un exécutable n'est pas relu.
            string chemin = Bientot(logiciel) ? null : CheminExe(logiciel);
            // The task in progress keeps its last _vu entry, since its executable may be half
            // replaced.
            bool enTravail = enCours != null && (string)enCours["id"] == id;
            if (chemin != null && !enTravail)
            {
                var present = File.Exists(chemin);
                _vu[id] = (present, present ? Installation.VersionExe(chemin) : null);
            }
            bool installe; string version;
            if (chemin == null || !_vu.TryGetValue(id, out var vu)) { installe = false; version = null; }
            else (installe, version) = vu;
            nouveautes.TryGetValue(id, out var info);
            var derniere = info == null ? null : info.Version;
            // An update is due when the program is installed, a published version is known, and
            // the local version is unreadable, older (e.g. 1.4 against 2.0) or the id awaits
            // verification.
            var maj = installe && derniere != null && (version == null
                || Installation.Comparer(derniere, version) > 0 || aVerifier.Contains(id));
            // Only programs needing an update are probed; during their own install the cached
            // value is used.
            var ouvert = maj && Ouvert(id, chemin, !enTravail);
            // Installed programs that are up to date get an empty notes list.
            reponse.Add(new Dico
            {
                { "id", id }, { "nom", logiciel["nom"] },
                { "description", logiciel["description"] }, { "points", logiciel["points"] },
                { "logo", base_ + logiciel["logo"] },
                { "capture", logiciel.ContainsKey("capture") ? base_ + logiciel["capture"] : null },
                { "bientot", Bientot(logiciel) }, { "installe", installe }, { "version", version },
                { "derniere", derniere }, { "taille", info == null ? null : info.Taille },
                // Ce que l'auteur en a dit, par version. Seules les versions entre celle qui
                // tourne et celle qu'on installerait.
                { "nouveautes", (derniere != null && (maj || !installe)
                                    ? Installation.NouveautesEntre(info.Nouveautes, version, derniere)
                                    : new List<KeyValuePair<string, List<string>>>())
                               .Select(p => (object)new object[] { p.Key, p.Value }).ToList() },
                { "maj", maj }, { "ouvert", ouvert },
            });
        }
        // Names for found copies; an id no longer in the catalogue is shown as the id itself.
        var noms = logiciels.ToDictionary(l => (string)l["id"], l => (string)l["nom"]);
        // The version of each found copy is read from disk at every call.
        return new Dico
        {
            { "version", VERSION }, { "dossier", dossier },
            { "en_ligne", enLigne }, { "logiciels", reponse },
            { "en_cours", enCours }, { "file", file }, { "historique", historique },
            { "reglages", reglages },
            // Les copies trouvées ailleurs, en attente d'une décision, avec la
            // version lue sur leur exécutable.
            { "existants", existants.Select(p => (object)new Dico
                { { "id", p.Key }, { "nom", noms.TryGetValue(p.Key, out var n) ? n : p.Key },
                  { "chemin", p.Value }, { "version", Installation.VersionExe(p.Value) } }).ToList() },
            // La mise à jour de TT Manager en cours.
            { "maj_manager", majManager },
            { "bienvenue", Bienvenue }, { "premier", Premier },
        };
    }

    // ----- téléchargement en arrière-plan -----

    public string actualiser()
    {
        // Unreachable site: marks offline and keeps the previous catalogue and versions. Damaged
        // list: keeps the old one but still fetches versions. Failed save: the new list is used in
        // memory and a message returned. Each program's signed version is fetched, and a failure
        // leaves it without a known version, so no update is shown.
        object brut;
        try { brut = Installation.LireJson(base_ + "catalogue.json", 1000000); }
        catch (IOException) { lock (_verrou) enLigne = false; return SANS_RESEAU; }
        string erreur = "";
        List<Dico> catalogue = null;
        try
        {
            catalogue = Installation.ValiderCatalogue(brut);
            Ecrire("catalogue.json", new JavaScriptSerializer().Serialize(brut));
        }
        catch (ArgumentException) { lock (_verrou) catalogue = this.catalogue; erreur = "Liste des logiciels reçue abîmée : l'ancienne est gardée"; }
        catch (IOException)
        {
            erreur = "Impossible d'écrire dans " + dossier;
        }
        var nouveautes = new Dictionary<string, Resume>();
        foreach (var logiciel in catalogue.Where(l => !Bientot(l)))
        {
            try
            {
                nouveautes[(string)logiciel["id"]] = Resumer(
                    Installation.VersionSignee(base_, logiciel, cle));
            }
            catch (Exception e) when (e is Refuse || e is IOException)
            {
                // Ce logiciel reste sans version connue.
            }
        }
        // Catalogue and versions are swapped together so etat never pairs one list with the
        // other's versions.
        lock (_verrou) { this.catalogue = catalogue; infos = nouveautes; enLigne = true; }
        return erreur;
    }

    /// <summary>
    /// Unknown or bientot ids get a message; an id already queued or running returns "" without a
    /// second task. Version, size and action are fixed when the task is queued; PulseAll wakes the
    /// worker.
    /// </summary>
    string Ajouter(string id)
    {
        var logiciel = Logiciel(id);
        if (logiciel == null) return "Logiciel inconnu";
        lock (_verrou)
        {
            if (file.Any(t => t.Id == id) || (enCours != null && (string)enCours["id"] == id)) return "";
            Resume info; infos.TryGetValue(id, out info);
            file.Add(new Tache
            {
                Id = id, Nom = (string)logiciel["nom"],
                Version = info != null ? info.Version : null,
                Taille = info != null ? info.Taille : null,
                Logiciel = logiciel,
                Action = File.Exists(CheminExe(logiciel)) ? "mise à jour" : "installation",
            });
            Monitor.PulseAll(_verrou);
        }
        return "";
    }

    public string installer(string id) { return Ajouter(id); }
    public string mettre_a_jour(string id) { return Ajouter(id); }
    /// <summary>
    /// Uses etat's maj rule and, unlike Verifier, queues even programs that are open.
    /// </summary>
    public string tout_mettre_a_jour()
    {
        foreach (var x in (List<object>)etat()["logiciels"])
            if ((bool)((Dico)x)["maj"]) Ajouter((string)((Dico)x)["id"]);
        return "";
    }

    /// <summary>
    /// Only sets the flag read by the cancel callback given to InstallerLogiciel; the worker clears
    /// it when taking the next task.
    /// </summary>
    public string annuler()
    {
        lock (_verrou)
        {
            if (enCours == null) return "Aucun téléchargement en cours";
            _annule = true;
        }
        return "";
    }

    /// <summary>
    /// Called from the download; enCours is never null while a task runs.
    /// </summary>
    void Progression(long recu, long total)
    {
        lock (_verrou) { enCours["recu"] = recu; enCours["total"] = total; }
    }

    /// <summary>
    /// Wait releases the lock until Ajouter pulses. The head is removed and enCours set in one
    /// lock, so etat always sees the task in one of the two. Every exception becomes a message, and
    /// each task ends with a history entry, success or not.
    /// </summary>
    void Travailler()
    {
        while (true)
        {
            Tache tache;
            lock (_verrou)
            {
                while (file.Count == 0) Monitor.Wait(_verrou);
                tache = file[0]; file.RemoveAt(0);
                _annule = false;
                enCours = new Dico { { "id", tache.Id }, { "nom", tache.Nom },
                    { "version", tache.Version },
                    { "recu", 0L }, { "total", tache.Taille ?? 0L } };
            }
            // On failure the history records the version that was queued.
            var versionInstallee = tache.Version;
            var message = "";
            try
            {
                // Une copie reprise d'ailleurs est vérifiée à l'installation.
                bool migrer;
                lock (_verrou) migrer = AVerifier.Contains(tache.Id);
                versionInstallee = Installation.InstallerLogiciel(base_, tache.Logiciel,
                    dossier, cle, Progression, () => _annule, migrer);
                // Verification is cleared only after a successful install.
                if (migrer) Verifiee(tache.Id);
                // Shortcuts are created only for a fresh install; an update keeps existing ones.
                // Failures there do not fail the task.
                if (tache.Action == "installation")
                    try { Raccourcis(tache.Logiciel); } catch (IOException) { }
            }
            catch (Annule) { message = "Téléchargement annulé"; }
            catch (Refuse e) { message = e.Message; }
            catch (ErreurReseau) { message = SANS_RESEAU; }
            catch (Exception e) { message = "Erreur : " + e.Message; }

            var entree = new Dico
            {
                { "nom", tache.Nom }, { "version", versionInstallee }, { "action", tache.Action },
                { "reussi", message == "" }, { "message", message },
                { "date", DateTime.Now.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) },
            };
            List<object> histo;
            lock (_verrou)
            {
                enCours = null;
                // New list, newest first, trimmed to HISTORIQUE_MAX; the list etat copied earlier
                // is untouched.
                historique = new[] { entree }.Concat(historique).Take(HISTORIQUE_MAX).ToList();
                histo = historique;
            }
            // A failed save keeps the history in memory only.
            try { Ecrire("historique.json", new JavaScriptSerializer().Serialize(histo)); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Queues updates for programs that are not open when automatic download is on. Announced pairs
    /// are recorded even with alerts off, so turning alerts on later does not announce old
    /// versions. Returns true only when a notification was sent.
    /// </summary>
    public bool Verifier(bool telecharger = true)
    {
        actualiser();
        var majs = ((List<object>)etat()["logiciels"])
            .Cast<Dico>().Where(l => (bool)l["maj"]).ToList();
        // Les téléchargements partent en file : on n'attend pas qu'ils finissent.
        if (telecharger && Reglage("telecharger"))
            foreach (var l in majs) if (!(bool)l["ouvert"]) Ajouter((string)l["id"]);
        // Une nouvelle version ne se signale qu'une fois.
        var nouveaux = majs.Where(l => !_signalees.Contains(((string)l["id"], (string)l["derniere"])))
            .ToList();
        foreach (var l in nouveaux) _signalees.Add(((string)l["id"], (string)l["derniere"]));
        if (nouveaux.Count > 0 && Reglage("alerter"))
        {
            Fenetre?.Notifier(nouveaux.Count == 1 ? "Mise à jour disponible" : "Mises à jour disponibles",
                string.Join(", ", nouveaux.Select(l => string.Format("{0} {1}", l["nom"], l["derniere"]))));
            return true;
        }
        return false;
    }

    /// <summary>
    /// The first check always runs, later ones only with rechercher on; errors are swallowed so the
    /// loop never stops. Never returns.
    /// </summary>
    public void Boucle()
    {
        bool premier = true;
        while (true)
        {
            if (premier || Reglage("rechercher"))
                try { Verifier(); } catch (Exception) { }
            Dormir(INTERVALLE_MAJ * 1000);
            premier = false;
        }
    }

    // ----- actions du manager : chaque retour alimente un bandeau de la page

    public string ouvrir(string id)
    {
        // Launched with no arguments; launch and file errors become a message.
        var logiciel = Logiciel(id);
        if (logiciel == null || !File.Exists(CheminExe(logiciel))) return "Ce logiciel n'est pas installé";
        try
        {
            LancerExe(CheminExe(logiciel), new string[0]);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception || Fichier(e))
        {
            return string.Format("Impossible d'ouvrir {0} : {1}", logiciel["nom"], e.Message);
        }
        return "";
    }

    public string ouvrir_dossier(string id = null)
    {
        // An empty or unknown id opens the root folder.
        var logiciel = string.IsNullOrEmpty(id) ? null : Logiciel(id);
        string chemin = logiciel != null ? Path.Combine(dossier, (string)logiciel["nom"]) : dossier;
        try
        {
            Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception || Fichier(e))
        {
            return "Dossier introuvable : " + chemin;
        }
        return "";
    }

    /// <summary>
    /// Refused while the program is queued or running, and while it is open; only after the folder
    /// is deleted are shortcuts removed and pending verification cleared.
    /// </summary>
    public string desinstaller(string id)
    {
        var logiciel = Logiciel(id);
        if (logiciel == null || !File.Exists(CheminExe(logiciel))) return "Ce logiciel n'est pas installé";
        var nom = (string)logiciel["nom"];
        var chemin = Path.Combine(dossier, nom);
        lock (_verrou)
        {
            if (file.Any(t => t.Id == id) || (enCours != null && (string)enCours["id"] == id))
                return "Attendez la fin du téléchargement de " + nom;
        }
        // Une copie utilisée est verrouillée : rien ne serait supprimé, mais
        // les raccourcis, eux, partiraient.
        if (EstOuvert(CheminExe(logiciel))) return "Fermez " + nom + " pour le désinstaller";
        try { Directory.Delete(chemin, true); }
        catch (Exception e) when (Fichier(e)) { return "Impossible de supprimer " + chemin + " : " + e.Message; }
        foreach (var dossier in new[] { bureau, menu })
            if (dossier != null) Installation.SupprimerRaccourci(Path.Combine(dossier, nom + ".lnk"));
        Verifiee(id);
        return "";
    }

    /// <summary>
    /// The ini is rewritten only if the id was actually pending.
    /// </summary>
    void Verifiee(string id)
    {
        lock (_verrou)
        {
            if (!AVerifier.Remove(id)) return;
            try { EcrireIni(); }
            catch (Exception e) when (Fichier(e)) { }
        }
    }

    public string regler(string nom, bool valeur)
    {
        if (!REGLAGES.ContainsKey(nom)) return "Réglage inconnu";
        try
        {
            // The Windows startup entry is changed before the setting is stored; if the setting
            // can't be stored, both are put back, so a failure leaves both unchanged.
            var commande = "\"" + Path.Combine(dossier, "TT Manager.exe") + "\" --demarrage";
            // Startup command is the quoted path of the manager in dossier followed by
            // --demarrage.
            if (nom == "windows") Installation.DemarrageWindows(valeur ? commande : null);
            lock (_verrou)
            {
                var avant = reglages[nom];
                reglages[nom] = valeur;
                try { EcrireIni(); }
                catch
                {
                    reglages[nom] = avant;
                    if (nom == "windows") Installation.DemarrageWindows(avant ? commande : null);
                    throw;
                }
            }
            // Every installed program gets the one shortcut kind added or removed; an error there
            // returns a message though the setting is already saved.
            if (nom == "bureau" || nom == "menu")
            {
                List<Dico> logiciels;
                lock (_verrou) logiciels = catalogue;
                foreach (var logiciel in logiciels.Where(l => !Bientot(l) && File.Exists(CheminExe(l))))
                    Raccourcis(logiciel, nom);
            }
        }
        catch (Exception e) when (Fichier(e) || e is SecurityException)
        {
            return "Réglage non enregistré : " + e.Message;
        }
        return "";
    }

    public string copier_dossier()
    {
        // No window, or a failed copy, gives the message.
        if (Fenetre == null || !Fenetre.Copier(dossier)) return "Presse-papiers occupé, réessayez";
        return "";
    }

    /// <summary>
    /// Ids without a found copy or no longer in the catalogue are skipped; failures are collected
    /// and joined by newlines. An adopted copy leaves Existants and is marked for verification, so
    /// its next install runs with migrer.
    /// </summary>
    public string reprendre_existants(string[] ids)
    {
        var echecs = new List<string>();
        foreach (var id in ids)
        {
            string chemin;
            lock (_verrou) Existants.TryGetValue(id, out chemin);
            var logiciel = Logiciel(id);
            if (chemin == null || logiciel == null) continue;
            try { Installation.Reprendre(chemin, logiciel, dossier, Racines); }
            catch (Exception e) when (e is Refuse || Fichier(e)) { echecs.Add(e.Message); continue; }
            lock (_verrou)
            {
                Existants.Remove(id);
                AVerifier.Add(id);
                try { EcrireIni(); } catch (Exception e) when (Fichier(e)) { }
            }
            // Les raccourcis mènent désormais à la copie reprise.
            try { Raccourcis(logiciel); } catch (IOException) { }
        }
        bool restants;
        lock (_verrou) restants = Existants.Count > 0;
        // Once no found copy remains, the search is concluded.
        if (!restants) RechercheFinie();
        return string.Join("\n", echecs);
    }

    public string ignorer_existants()
    {
        // All found copies are dropped and the search is concluded, so it is not repeated.
        lock (_verrou) Existants = new Dictionary<string, string>();
        RechercheFinie();
        return "";
    }

    // Une fois conclue, la recherche n'est plus refaite aux lancements suivants.
    void RechercheFinie()
    {
        lock (_verrou)
        {
            RechercheFaite = true;
            // If saving fails, the flag holds only for this run and the search returns at next
            // launch.
            try { EcrireIni(); } catch (IOException) { }
        }
    }

    public string choisir_dossier()
    {
        // A cancelled choice gives "".
        var d = Fenetre?.ChoisirDossier();
        return string.IsNullOrEmpty(d) ? "" : Path.Combine(d, "TT Manager");
    }

    // Installe TT Manager lui-même dans le dossier choisi, avec ses raccourcis.
    public string installer_manager(string dossier, bool bureau = true, bool menu = true)
    {
        // Only in welcome mode. The path must start with a drive and slash (C:\Apps) or two
        // slashes and a server (\\srv\share); C:Apps is refused. After normalising it must sit
        // under the profile.
        if (!Bienvenue) return "TT Manager est déjà installé";
        if (Exe == null) return "Depuis les sources, TT Manager ne s'installe pas";
        // Un chemin absolu : un lecteur ou un partage réseau.
        if (dossier == null || !Regex.IsMatch(dossier, @"^([A-Za-z]:[\\/]|[\\/]{2}[^\\/])"))
            return "Choisissez un dossier complet (par exemple C:\\...)";
        try { dossier = Complet(dossier); }
        catch (Exception e) when (e is ArgumentException || e is NotSupportedException
                                  || e is PathTooLongException)
        { return "Choisissez un dossier complet (par exemple C:\\...)"; }
        if (!SousProfil(dossier))
            return "Choisissez un dossier dans votre dossier personnel (" + Complet(Profil)
                 + ") : ailleurs, d'autres comptes de ce PC pourraient modifier les logiciels.";
        var copie = Path.Combine(dossier, "TT Manager.exe");
        try
        {
            Directory.CreateDirectory(dossier);
            // Déjà en place : rien à copier.
            if (!Installation.MemeFichier(Exe, copie)) File.Copy(Exe, copie, true);
            var ini = Path.Combine(dossier, "manager.ini");
            if (!File.Exists(ini))
                File.WriteAllText(ini, TexteIni(REGLAGES.ToDictionary(p => p.Key, p => p.Key == "bureau" ? bureau : p.Key == "menu" ? menu : p.Value), false), new UTF8Encoding(false));
            Installation.EnregistrerDossier(dossier);
        }
        catch (Exception e) when (Fichier(e) || e is SecurityException)
        { return "Impossible d'installer TT Manager dans " + dossier + " : " + e.Message; }
        foreach (var (d, voulu) in new[] { (this.bureau, bureau), (this.menu, menu) })
            if (d != null)
                if (voulu) try { Installation.CreerRaccourci(Path.Combine(d, "TT Manager.lnk"), copie); }
                           catch (IOException) { }
        // Remembered for terminer_installation.
        installe = copie;
        return "";
    }

    public string terminer_installation(bool lancer)
    {
        // The installed copy is started with --premier; the window closes even when nothing is
        // launched.
        if (!Bienvenue || installe == null) return "Installez d'abord TT Manager";
        if (lancer)
        {
            try { LancerExe(installe, new[] { "--premier" }); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || Fichier(e))
            {
                return "Impossible de lancer " + installe + " : " + e.Message;
            }
        }
        Fenetre?.Fermer();
        return "";
    }

    // Dans le profil de l'utilisateur (C:\Users\NOM), ou le profil lui-même.
    static bool SousProfil(string dossier)
    {
        // With profile C:\Users\A, C:\Users\A\Tools passes but C:\Users\AB fails, thanks to the
        // trailing backslash in the prefix.
        var profil = Complet(Profil);
        return dossier.StartsWith(profil + "\\", StringComparison.OrdinalIgnoreCase)
            || string.Equals(dossier, profil, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// "C:\x\" becomes "C:\x", while "C:\" keeps its slash.
    /// </summary>
    static string Complet(string chemin)
    {
        var c = Path.GetFullPath(chemin);
        // À la racine d'un lecteur, le slash de fin EST le chemin (C:\).
        if (c.Length <= Path.GetPathRoot(c).Length) return c;
        return c.TrimEnd('\\');
    }

    // Télécharge une version plus récente de TT Manager, remplace l'exécutable
    // lancé puis ferme la fenêtre.
    public bool MettreAJourManager()
    {
        // Fetches the signed version, downloads it if newer, checks the downloaded version again
        // and replaces the executable. Any failure clears MajManager and returns false so start-up
        // goes on normally.
        if (Exe == null || VERSION == "0.0.0") return false;
        var debut = Stopwatch.StartNew();
        try
        {
            var info = Installation.VersionSignee(base_, LOGICIEL_MANAGER, cle);
            if (Installation.Comparer((string)info["version"], VERSION) <= 0) return false;
            lock (_verrou) MajManager = new Dico { { "version", info["version"] }, { "progression", 0 } };
            var (nouvelleVersion, donnees) = Installation.TelechargerVerifie(base_,
                LOGICIEL_MANAGER, cle, (recu, total) =>
                { if (total > 0) lock (_verrou) MajManager["progression"] = (int)Math.Min(99, 100 * recu / total); },
                () => false);
            if (Installation.Comparer(nouvelleVersion, VERSION) <= 0)
                throw new Refuse("TT Manager est déjà à jour");
            RemplacerExe(Exe, donnees);
            // Lets the caller relaunch the new executable.
            Relancer = Exe;
        }
        catch (Exception) { lock (_verrou) MajManager = null; return false; }
        lock (_verrou) MajManager["progression"] = 100;
        // The window stays at least 1.5 s and up to 4 s from the start: after 1 s it waits 3000
        // ms, after 3 s 1500 ms.
        Dormir((int)Math.Max(1500, 4000 - debut.ElapsedMilliseconds));
        Fenetre?.Fermer();
        return true;
    }

    /// <summary>
    /// Held in a field so the timer is not collected before it fires.
    /// </summary>
    Timer minuteur;
    /// <summary>
    /// Welcome mode, when running before installation; installer_manager and terminer_installation
    /// require it.
    /// </summary>
    public bool Bienvenue;
    public bool Premier;
    string installe;
    public IFenetre Fenetre;

    // L'exécutable à relancer une fois sa mise à jour faite.
    public string Relancer;

    // Efface la copie laissée par le dernier remplacement de l'exécutable.
    internal static void EffacerAncien()
    {
        // Deletes the file next to Exe with extension .ancien; file errors are ignored.
        if (Exe == null) return;
        try { File.Delete(Path.ChangeExtension(Exe, ".ancien")); }
        catch (Exception e) when (Fichier(e)) { }
    }

    // Quoi faire au lancement : installer, relancer la copie installée ou
    // ouvrir.
    internal static (string action, string chemin) ChoisirDepart(string exe,
        string enregistre, bool relance)
    {
        // No registered folder or no executable there gives "installer". Running that copy, or
        // having been relaunched, gives "ouvrir"; any other executable gives "relancer" with the
        // installed copy.
        string installe;
        try { installe = string.IsNullOrEmpty(enregistre) ? null
                         : Path.Combine(enregistre, "TT Manager.exe"); }
        catch (ArgumentException) { installe = null; }
        if (installe == null || !File.Exists(installe))
            return ("installer", null);
        bool lance;
        try { lance = Installation.MemeFichier(exe, installe); }
        catch (Exception e) when (e is ArgumentException || e is NotSupportedException
                                  || e is PathTooLongException)
        { lance = false; }
        if (!(lance | relance)) return ("relancer", installe);
        return ("ouvrir", installe);
    }

    public void Demarrer(bool misAJour)
    {
        // In welcome mode nothing starts; otherwise, unless just updated, a successful self-update
        // ends start-up here.
        if (Bienvenue || (!misAJour && MettreAJourManager())) return;
        if (misAJour)
        {
            // L'ancien exécutable s'efface un peu plus tard.
            minuteur = new Timer(_ => EffacerAncien(), null, DelaiEffacement, -1);
        }
        // Tout en arrière-plan : la fenêtre ouvre tout de suite.
        new Thread(() => { Ouverture(); Boucle(); }) { IsBackground = true, Name = "mises à jour" }.Start();
    }

    // Tant que la recherche n'est pas conclue, cherche les copies des
    // logiciels déjà présentes ailleurs sur le poste.
    internal void Ouverture()
    {
        // Refreshes the catalogue first; an empty catalogue leaves the flag unset so the search
        // runs again next launch. Only programs not installed in dossier are searched, and the
        // flag is set now only if nothing is found, otherwise after the page's decision.
        if (RechercheFaite) return;
        try
        {
            actualiser();
            List<Dico> catalogue;
            lock (_verrou) catalogue = this.catalogue;
            if (catalogue.Count == 0) return;  // pas de liste : pas de recherche, pas de RechercheFaite
            var racines = DossiersHabituels();
            var a_chercher = catalogue.Where(l => !Bientot(l)
                && !File.Exists(CheminExe(l))).ToList();
            var existants = ChercherExistants(racines, a_chercher, dossier);
            lock (_verrou) { Racines = racines; Existants = existants; }
            if (existants.Count == 0) RechercheFinie();  // sinon, on attend la décision
        }
        catch (Exception) { }  // la recherche est un plus, jamais une erreur affichée
    }

    /// <summary>
    /// One queued task; Logiciel is the catalogue entry captured when it was queued.
    /// </summary>
    sealed class Tache
    {
        public string Id, Nom, Version, Action;
        public long? Taille;
        public Dico Logiciel;
    }
}
