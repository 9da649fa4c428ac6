/*
 * Validates a catalogue of software entries read from JSON, then downloads, verifies and installs
 * their executables, and manages the surrounding Windows state: shortcuts, the Run key and a saved
 * folder. Every network step (Ouvrir, Corps, LireBloc) passes through Reseau, with one
 * CancellationTokenSource per request whose deadline is pushed forward before each step. An update
 * goes VersionSignee, then TelechargerVerifie (size cap, SHA-256 check), then a ".nouveau" file
 * moved over the target by MoveFileEx. ChercherExistants and Reprendre find copies installed
 * elsewhere and move them, with their known settings files, under the chosen folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

/// <summary>Intelligence pure de TT Manager — catalogue, versions, mise à jour et redémarrage.</summary>
internal static class Installation
{
    // ---------- Catalogue -------------------------------------------------------------

    /// <summary>Ce qu’une fiche est autorisée à contenir. Hors de cette forme, le catalogue est
    /// refusé tout entier.</summary>
    static readonly Regex NOM_FICHIER = new Regex(@"^[^\\/:*?""<>|\x00-\x1f\x7f]{1,60}\z");
    /// <summary>
    /// Windows device names that cannot serve as a file's base name. The query adds COM and LPT
    /// followed by each digit 0–9 and by the superscripts ¹²³, e.g. "COM1" or "LPT²". NomFichier
    /// checks the uppercased part before the first dot against this set.
    /// </summary>
    static readonly HashSet<string> RESERVES = new HashSet<string>(
        new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }
            .Union(from p in new[] { "COM", "LPT" }
                   from c in "0123456789¹²³" select p + c)
    );
    /// <summary>
    /// One or two lowercase segments, each starting with a letter or digit, e.g.
    /// "tt-pulse/version.json". A leading slash, uppercase or a third segment fails. "a..b" would
    /// match, so CheminSite rejects any "..".
    /// </summary>
    static readonly Regex CHEMIN_SITE = new Regex(@"^[a-z0-9][a-z0-9._-]*(/[a-z0-9][a-z0-9._-]*)?\z");
    /// <summary>
    /// Dotted non-negative integers such as "1.2.10". Empty parts ("1..2", "1.") fail, so Version
    /// never gets an empty piece from a value that passed this check.
    /// </summary>
    static readonly Regex VERSION_BIEN_FORMEE = new Regex(@"^[0-9]+(\.[0-9]+)*\z");
    /// <summary>
    /// An even number of hex digits, the empty string included, so that Hexa can cut the string
    /// into pairs.
    /// </summary>
    static readonly Regex HEXA = new Regex(@"^([0-9a-fA-F]{2})*\z");
    /// <summary>
    /// Catalogue id: 1 to 40 lowercase letters, digits or hyphens.
    /// </summary>
    static readonly Regex ID = new Regex(@"^[a-z0-9-]{1,40}\z");
    /// <summary>
    /// The only keys an entry marked "bientot" may carry. Any other key makes ValiderCatalogue
    /// reject the whole catalogue.
    /// </summary>
    static readonly HashSet<string> CHAMPS_BIENTOT =
        new HashSet<string> { "id", "nom", "bientot", "description", "points", "logo" };

    /// <summary>Les fichiers de réglages connus de chaque produit.</summary>
    public static readonly Dictionary<string, HashSet<string>> REGLAGES_CONNUS = new Dictionary<string, HashSet<string>>
    {
        ["TT Pulse"] = new HashSet<string> { "live.ini", "choix.json", "couleurs.json", "cibles.json", "signalements.json", "LISEZ-MOI.txt" },
        ["TT Table"] = new HashSet<string> { "table.ini", "signalements.json", "LISEZ-MOI.txt" },
    };

    /// <summary>
    /// Splits on dots and parses each part with NumberStyles.None. Signs, spaces or empty parts
    /// throw FormatException, and a part beyond int range throws OverflowException. "1.10.2" gives
    /// [1, 10, 2].
    /// </summary>
    public static int[] Version(string v)
    { return v.Split('.').Select(x => int.Parse(x, NumberStyles.None, CultureInfo.InvariantCulture)).ToArray(); }

    /// <summary>
    /// Compares the parts as numbers, from the first. When one version is a prefix of the other,
    /// the longer one is greater: "1.10" &gt; "1.9" and "1.2" &lt; "1.2.0". Malformed input throws
    /// through Version.
    /// </summary>
    public static int Comparer(string a, string b)
    {
        var va = Version(a); var vb = Version(b);
        for (int i = 0; i < Math.Min(va.Length, vb.Length); i++)
            if (va[i] != vb[i]) return va[i].CompareTo(vb[i]);
        return va.Length.CompareTo(vb.Length);
    }

    /// <summary>
    /// True only for a string usable as one Windows file name: 1 to 60 characters with no
    /// separators, wildcards or control characters. It must not be "." or "..", must have no
    /// leading or trailing space or dot, and its base must not be a device name, so "nul.txt" and
    /// "Com1 .ini" fail. Non-strings give false.
    /// </summary>
    static bool NomFichier(object texte)
    {
        var s = texte as string;
        return s != null
            && NOM_FICHIER.IsMatch(s)
            && s != "." && s != ".."
            && s == s.Trim(' ', '.')
            && !RESERVES.Contains(s.Split('.')[0].TrimEnd(' ').ToUpperInvariant());
    }

    /// <summary>
    /// Non-strings and any text containing ".." give false.
    /// </summary>
    static bool CheminSite(object texte)
    {
        var s = texte as string;
        return s != null && CHEMIN_SITE.IsMatch(s) && !s.Contains("..");
    }

    static string Repr(object o)
    {
        // Le message d'erreur cite la valeur fautive comme en Python.
        if (o == null) return "None";
        if (o is bool) return (bool)o ? "True" : "False";
        var s = o as string;
        if (s != null)
        {
            // Double quotes are used only when the text holds a single quote and no double quote,
            // so it's becomes "it's". Otherwise single quotes are used and inner ones are escaped.
            // Backslashes are doubled first, so the escapes added afterwards are not doubled
            // again.
            var apo = s.Contains("'") && !s.Contains("\"") ? "\"" : "'";
            return apo + s.Replace("\\", "\\\\").Replace(apo, "\\" + apo)
                          .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + apo;
        }
        // Numbers and other values are formatted with the invariant culture, so the message does
        // not depend on the user's locale.
        return Convert.ToString(o, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True when o is an IList and every element passes bon. An empty list passes; a non-list
    /// fails.
    /// </summary>
    static bool ListeDe(object o, Func<object, bool> bon)
    {
        var l = o as IList;
        return l != null && l.Cast<object>().All(bon);
    }

    /// <summary>Dictionnaires API ⇒ catalogue validé. Lève <see cref="ArgumentException"/> au premier
    /// écart.</summary>
    public static List<Dictionary<string, object>> ValiderCatalogue(object donnees)
    {
        // The root must be a dictionary holding a non-empty list under "logiciels". The returned
        // list holds the input dictionaries themselves, not copies.
        var racine = donnees as IDictionary<string, object>;
        object brut;
        if (racine == null || !racine.TryGetValue("logiciels", out brut) || !(brut is IList liste) || liste.Count == 0)
            throw new ArgumentException("catalogue : liste « logiciels » absente");
        var valides = new List<Dictionary<string, object>>();
        // Records each id seen. The first repeated id stops validation.
        var ids = new HashSet<string>();
        foreach (var element in liste)
        {
            // Each element must be a Dictionary<string, object>, the type JavaScriptSerializer
            // produces for JSON objects.
            var logiciel = element as Dictionary<string, object>;
            if (logiciel == null) throw new ArgumentException("catalogue : un logiciel n'est pas un objet");
            logiciel.TryGetValue("id", out var identifiant);
            var idTexte = identifiant as string;
            // Builds the error naming the entry's id and the faulty field. It is thrown only after
            // the id check below, so idTexte is known when it is used.
            Exception Mauvais(string champ) => new ArgumentException(idTexte + " : champ « " + champ + " » invalide ou absent");
            if (idTexte == null || !ID.IsMatch(idTexte))
                throw new ArgumentException("catalogue : id invalide (" + Repr(identifiant) + ")");
            if (!ids.Add(idTexte)) throw new ArgumentException(idTexte + " : id en double");

            bool bientot = false;
            // When present, "bientot" must be a real boolean. When absent, it counts as false.
            if (logiciel.TryGetValue("bientot", out var b)) { if (!(b is bool bb)) throw Mauvais("bientot"); bientot = bb; }
            // The extra keys are listed in ordinal order, joined by commas, e.g. "x : champ « exe,
            // version » invalide ou absent".
            if (bientot && logiciel.Keys.Any(k => !CHAMPS_BIENTOT.Contains(k)))
                throw Mauvais(string.Join(", ", logiciel.Keys.Where(k => !CHAMPS_BIENTOT.Contains(k)).OrderBy(k => k, StringComparer.Ordinal)));

            // Four fields are always required, and five more for installable entries. The first
            // missing one, in this order, is the one reported.
            var requis = new List<string> { "nom", "description", "points", "logo" };
            if (!bientot) requis.AddRange(new[] { "produit", "exe", "version", "fichier", "reglages" });
            foreach (var champ in requis)
                if (!logiciel.ContainsKey(champ)) throw Mauvais(champ);

            if (!NomFichier(logiciel["nom"])) throw Mauvais("nom");
            var description = logiciel["description"] as string;
            if (description == null || description.Length == 0) throw Mauvais("description");
            if (!ListeDe(logiciel["points"], p => p is string)) throw Mauvais("points");
            foreach (var champ in new[] { "logo", "capture" })
                if (logiciel.ContainsKey(champ) && !CheminSite(logiciel[champ])) throw Mauvais(champ);
            // The entry is added once the common fields pass. A later failure for an installable
            // entry throws and aborts the whole call, so a returned list never holds a
            // half-checked entry.
            valides.Add(logiciel);
            if (bientot) continue;

            var produit = logiciel["produit"] as string;
            if (produit == null || produit.Length == 0) throw Mauvais("produit");
            // exe must be a valid file name ending in ".exe", in any case. The next two checks
            // then require nom equal to produit and exe equal to produit + ".exe", both
            // case-sensitive. For example, produit "TT Pulse" requires nom "TT Pulse" and exe "TT
            // Pulse.exe".
            if (!NomFichier(logiciel["exe"]) || !((string)logiciel["exe"]).EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw Mauvais("exe");
            if ((string)logiciel["nom"] != produit) throw Mauvais("nom");
            if ((string)logiciel["exe"] != produit + ".exe") throw Mauvais("exe");
            // Both are relative site paths that LireVersion and TelechargerVerifie append to a
            // base URL.
            foreach (var champ in new[] { "version", "fichier" })
                if (!CheminSite(logiciel[champ])) throw Mauvais(champ);
            // reglages must be a list of valid file names; it may be empty.
            if (!ListeDe(logiciel["reglages"], NomFichier)) throw Mauvais("reglages");
        }
        return valides;
    }

    // ---------- Dossier du logiciel ----------------------------------------------------

    /// <summary>Version du <c>.exe</c> d’après ses métadonnées. Nulle tant que rien n’y est écrit.</summary>
    public static string VersionExe(string exe)
    {
        try
        {
            var infos = FileVersionInfo.GetVersionInfo(exe);
            if (infos.FileVersion == null && infos.FileMajorPart == 0 && infos.FileMinorPart == 0 && infos.FileBuildPart == 0)
                return null;
            return string.Format("{0}.{1}.{2}", infos.FileMajorPart, infos.FileMinorPart, infos.FileBuildPart);
        }
        catch (Exception) { return null; }
    }

    // ---------- Nouveautés ---------------------------------------------------------

    /// <summary>Les versions que l’onglet montre : celles <em>après</em> la version installée,
    /// jusqu’à la nouvelle. Plus récente d’abord.</summary>
    public static List<KeyValuePair<string, List<string>>> NouveautesEntre(
        Dictionary<string, List<string>> nouveautes, string installee, string nouvelle)
    {
        // nouveautes maps version strings to their notes.
        var lot = new List<KeyValuePair<string, List<string>>>();
        if (nouvelle == null) return lot;
        // When nothing is installed, only the notes of the arriving version are shown, if any
        // exist.
        if (installee == null)
        {
            // Installation neuve : rien à comparer ; la version venue est toute la nouveauté.
            if (nouveautes.TryGetValue(nouvelle, out var notes))
                lot.Add(new KeyValuePair<string, List<string>>(nouvelle, notes));
            return lot;
        }
        // Keeps versions strictly above installee and at most nouvelle. With installee 1.2,
        // nouvelle 1.4 and keys 1.1, 1.3, 1.4, 1.5, it keeps 1.3 and 1.4. A malformed key throws
        // through Comparer.
        lot.AddRange(nouveautes.Where(p => Comparer(installee, p.Key) < 0 && !(Comparer(p.Key, nouvelle) > 0)));
        // Sorts in descending order, so the example yields 1.4, then 1.3.
        lot.Sort((a, b) => Comparer(b.Key, a.Key));
        return lot;
    }

    // ---------- Téléchargement & version ------------------------------------------------

    /// <summary>Un <see cref="HttpClient"/> unique, partagé par tout le processus.</summary>
    static readonly Lazy<HttpClient> _http = new Lazy<HttpClient>(() =>
    {
        // TLS 1.2 is added only when SecurityProtocol is not 0 (SystemDefault), which leaves the
        // system's own choice in place.
        if (ServicePointManager.SecurityProtocol != 0)
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        return new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan, // les délais sont posés par jeton annulable
            DefaultRequestHeaders = { CacheControl = new CacheControlHeaderValue { NoCache = true } },
        };
    });

    /// <summary>User-Agent mis dans les requêtes.</summary>
    public static string Agent = "TT Manager";

    /// <summary>
    /// Each delay is applied again at opening and before every block read, so it limits a single
    /// silent wait, not the whole transfer.
    /// </summary>
    internal static TimeSpan DelaiJson = TimeSpan.FromSeconds(30);   // micro-fichier JSON, délai court
    internal static TimeSpan DelaiExe = TimeSpan.FromSeconds(120);   // jusqu’à 200 Mo ⇒ délai long

    /// <summary>
    /// The first access builds the client; Lazy's default mode makes that creation thread-safe.
    /// </summary>
    internal static HttpClient Http => _http.Value;

    /// <summary>
    /// A cancellation, meaning a deadline that fired, becomes ErreurReseau "délai dépassé".
    /// Disposal, HTTP and Web errors become ErreurReseau carrying their message; a disposal error
    /// arises, for example, when a read hits a response the deadline already disposed. Any other
    /// exception passes through unchanged.
    /// </summary>
    internal static T Reseau<T>(Func<T> action)
    {
        try { return action(); }
        catch (OperationCanceledException oc)
        { throw new ErreurReseau("délai dépassé", oc); }
        catch (Exception e) when (e is ObjectDisposedException || e is HttpRequestException || e is WebException)
        { throw new ErreurReseau(e.Message, e); }
    }

    /// <summary>Ouvre une réponse dont l’arrêt est couvert par <paramref name="delai"/> : l’annulation
    /// libère aussi la réponse.</summary>
    static HttpResponseMessage Ouvrir(string url, TimeSpan attente, CancellationTokenSource delai)
    {
        // With ResponseHeadersRead, the call returns once the headers are in, within attente;
        // Corps and LireBloc read the body later. A non-success status disposes the response and
        // throws HttpRequestException, which Reseau wraps.
        return Reseau(() =>
        {
            delai.CancelAfter(attente);
            var demande = new HttpRequestMessage(HttpMethod.Get, url);
            demande.Headers.TryAddWithoutValidation("User-Agent", Agent);
            var reponse = Http.SendAsync(demande, HttpCompletionOption.ResponseHeadersRead, delai.Token)
                              .GetAwaiter().GetResult();
            try { reponse.EnsureSuccessStatusCode(); }
            catch { reponse.Dispose(); throw; }
            // A synchronous Read does not watch the token, so a deadline that fires while the body
            // is being read disposes the response, ending the blocked Read. The caller owns both
            // delai and the response.
            delai.Token.Register(reponse.Dispose);
            return reponse;
        });
    }

    /// <summary>
    /// Reseau wraps the body stream's opening the same way as the request.
    /// </summary>
    static Stream Corps(HttpResponseMessage reponse) => Reseau(() => reponse.Content.ReadAsStreamAsync().GetAwaiter().GetResult());

    /// <summary>Lit un bloc. Chaque bloc reçoit le même délai que l’ouverture de la réponse.</summary>
    static int LireBloc(Stream flux, byte[] tampon, int debut, int longueur, CancellationTokenSource delai, TimeSpan attente)
    { return Reseau(() => { delai.CancelAfter(attente); return flux.Read(tampon, debut, longueur); }); }

    /// <summary>JSON du site (taille bornée). Nul si illisible.</summary>
    internal static object LireJson(string url, int max)
    {
        // Reads at most max bytes; a longer body is cut at max before parsing. Invalid UTF-8 or
        // invalid JSON gives null, while network errors still escape as ErreurReseau.
        using (var delai = new CancellationTokenSource())
        using (var reponse = Ouvrir(url, DelaiJson, delai))
        using (var flux = Corps(reponse))
        {
            // The buffer is allocated at its full max size up front.
            var tampon = new byte[max];
            int lu = 0, x;
            while (lu < tampon.Length && (x = LireBloc(flux, tampon, lu, tampon.Length - lu, delai, DelaiJson)) > 0) lu += x;
            try
            {
                // JavaScriptSerializer gives Dictionary<string, object> for objects and object[]
                // for arrays. An object[] is an IList, which is what ValiderCatalogue and ListeDe
                // test for.
                return new System.Web.Script.Serialization.JavaScriptSerializer()
                    .DeserializeObject(new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(tampon, 0, lu));
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Le <c>version.json</c> du logiciel, à l’adresse donnée par le catalogue.</summary>
    public static Dictionary<string, object> LireVersion(string base_, Dictionary<string, object> logiciel)
    { return LireJson(base_ + (string)logiciel["version"], 65536) as Dictionary<string, object>; }

    // ---------- Processus en cours ------------------------------------------------------

    /// <summary>Vrai tant que le fichier est tenu par un autre processus.</summary>
    public static bool EstOuvert(string exe)
    {
        // Opening for read-write while allowing others to read, write and delete fails with a
        // sharing IOException when another process holds the file without sharing write, as with a
        // running executable. A missing file or folder counts as not open. Any access denial,
        // whatever its cause, counts as open.
        try { new FileStream(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete).Dispose(); return false; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Turns pairs of hex digits into bytes: "0aff" gives [0x0A, 0xFF]. An odd length or a non-hex
    /// character throws FormatException.
    /// </summary>
    static byte[] Hexa(string s)
    { if (!HEXA.IsMatch(s)) throw new FormatException(); return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray(); }

    /// <summary>
    /// The signed text is produit, version and sha256 joined by single spaces, in UTF-8, e.g. "TT
    /// Pulse 1.3.0 " followed by the hex digest. A missing key throws KeyNotFoundException; that,
    /// and any other exception, including from Hexa or Ed25519.Verifier, gives false.
    /// </summary>
    static bool Signee(Dictionary<string, object> info, string produit, byte[] cle)
    {
        try
        {
            string version, sha256, signature;
            if (info == null || !(info["version"] is string) || !VERSION_BIEN_FORMEE.IsMatch((string)info["version"])) return false;
            if (!(info["sha256"] is string)) return false;
            if (!(info["signature"] is string)) return false;
            version = (string)info["version"]; sha256 = (string)info["sha256"]; signature = (string)info["signature"];
            // Rejects a version whose parts overflow int, so that every signed version can later
            // be passed to Comparer.
            Version(version);
            return Ed25519.Verifier(cle, Encoding.UTF8.GetBytes(produit + " " + version + " " + sha256), Hexa(signature));
        }
        catch (Exception) { return false; }
    }

    /// <summary>La <c>version.json</c> du logiciel si sa signature est valide.</summary>
    public static Dictionary<string, object> VersionSignee(string base_, Dictionary<string, object> logiciel, byte[] cle)
    {
        // LireVersion gives null for unreadable JSON or a non-object. Signee then fails, so both
        // cases end in Refuse; network errors escape as ErreurReseau.
        var info = LireVersion(base_, logiciel);
        if (!Signee(info, (string)logiciel["produit"], cle)) throw new Refuse("mise à jour non signée");
        return info;
    }

    /// <summary>Taille maximale d’un téléchargement : 200 Mo.</summary>
    public const long TAILLE_MAX = 209715200L;

    /// <summary><c>(version, contenu)</c> signés et à la bonne empreinte, ou rien du tout.</summary>
    public static (string, byte[]) TelechargerVerifie(string base_, Dictionary<string, object> logiciel, byte[] cle,
        Action<long, long> progression, Func<bool> annule, Dictionary<string, object> info = null)
    {
        // InstallerLogiciel passes the info it has already checked. The file is then verified
        // against the same version that was compared, without a second fetch.
        info = info ?? VersionSignee(base_, logiciel, cle);
        long max = TAILLE_MAX;
        // "taille" can only lower the cap, and only when it is an integer above zero: taille
        // 5000000 sets max to 5,000,000 bytes. Other types, or values of zero or less, are
        // ignored.
        if (info.TryGetValue("taille", out var ta)) { if ((ta is int || ta is long) && Convert.ToInt64(ta) > 0) max = Math.Min(max, Convert.ToInt64(ta)); }

        var recu = new MemoryStream();
        using (var delai = new CancellationTokenSource())
        using (var reponse = Ouvrir(base_ + (string)logiciel["fichier"], DelaiExe, delai))
        using (var flux = Corps(reponse))
        {
            // A known Content-Length above the cap is refused before reading anything. When the
            // length is absent, total is 0 and the cap is still enforced after each block.
            long total = reponse.Content.Headers.ContentLength ?? 0;
            if (total > max) throw new Refuse("téléchargement trop gros");
            var tampon = new byte[65536];
            int x;
            while ((x = LireBloc(flux, tampon, 0, tampon.Length, delai, DelaiExe)) > 0)
            {
                // annule is polled after each block. Annule aborts before anything is written to
                // disk.
                if (annule()) throw new Annule();
                recu.Write(tampon, 0, x);
                if (recu.Length > max) throw new Refuse("téléchargement trop gros");
                // progression receives the bytes received so far and the announced total, which is
                // 0 when unknown.
                if (progression != null) progression(recu.Length, total);
            }
        }
        var exe = recu.ToArray();
        string empreinte;
        using (var sha = System.Security.Cryptography.SHA256.Create())
            empreinte = string.Concat(sha.ComputeHash(exe).Select(b => b.ToString("x2")));
        // The lowercase hex digest is compared case-sensitively with info["sha256"], which must
        // therefore be lowercase to match. A mismatch means the content is not the signed one.
        if (empreinte != info["sha256"] as string) throw new Refuse("téléchargement incomplet");
        return ((string)info["version"], exe);
    }

    // ---------- Remplacement de l’exécutable ----------------------------------------------

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool MoveFileEx(string source, string arrivee, int options);

    /// <summary>
    /// Overwrites arrivee and, through write-through, returns only once the move is flushed to
    /// disk.
    /// </summary>
    internal static void Remplacer(string source, string arrivee)
    {
        // Turns the Win32 error into its .NET exception: access denied gives
        // UnauthorizedAccessException, and a sharing violation gives IOException.
        if (!MoveFileEx(source, arrivee, 0x1 /*REPLACE_EXISTING*/ | 0x8 /*WRITE_THROUGH*/))
            throw Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
    }

    /// <summary>
    /// Deletes the file on a best-effort basis, ignoring I/O and access errors. File.Delete does
    /// not fail on a missing file.
    /// </summary>
    static void Effacer(string fichier)
    { try { File.Delete(fichier); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>Met le logiciel à jour si une version plus récente est signée. <b>Renvoie la version posée.</b></summary>
    public static string InstallerLogiciel(string base_, Dictionary<string, object> logiciel, string dossier, byte[] cle,
        Action<long, long> progression, Func<bool> annule, bool nonVerifie = false)
    {
        var nom = (string)logiciel["nom"];
        // The signature is checked before anything on disk is touched.
        var info = VersionSignee(base_, logiciel, cle);          // avant d’y toucher
        // Path shape: dossier\nom\exe, e.g. …\TT Pulse\TT Pulse.exe.
        var exe = Path.Combine(dossier, nom, (string)logiciel["exe"]);
        if (EstOuvert(exe)) throw new Refuse("Fermez " + nom + " pour le mettre à jour");
        var avant = VersionExe(exe);
        // Goes on only when the signed version is strictly newer, so installed 1.3.0 against
        // signed 1.3.0 is refused. nonVerifie allows reinstalling the same or an older version,
        // and an executable that is absent or has no version always proceeds.
        if (!nonVerifie && avant != null && Comparer((string)info["version"], avant) <= 0) throw new Refuse(nom + " est déjà à jour");
        var (version, contenu) = TelechargerVerifie(base_, logiciel, cle, progression, annule, info);
        // The folder is created only after the download has passed every check.
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        var nouveau = exe + ".nouveau";
        try
        {
            // The new image goes to a sibling ".nouveau" file first and is then moved, so the
            // target is never half-written. The finally block removes the leftover on failure;
            // after a successful move, the file no longer exists.
            File.WriteAllBytes(nouveau, contenu);
            // An access denial or sharing error during the move is reported with the same "close
            // the program" message as the earlier open-file check.
            try { Remplacer(nouveau, exe); }
            catch (Exception e) when (e is UnauthorizedAccessException || (e is IOException && !(e is FileNotFoundException) && !(e is DirectoryNotFoundException)))
            { throw new Refuse("Fermez " + nom + " pour le mettre à jour"); }
        }
        finally { Effacer(nouveau); }
        return version;
    }

    /// <summary>Appelé entre les deux déplacements de <see cref="RemplacerExeLance"/>.</summary>
    internal static Action EntreDeuxRemplacements = null;

    /// <summary>Remplace un exécutable en cours d’exécution : l’ancien est mis de côté sous
    /// <c>.ancien</c>, puis la nouvelle image prend sa place ; en cas d’échec, l’ancien revient.</summary>
    public static void RemplacerExeLance(string exe, byte[] contenu)
    {
        // ChangeExtension replaces ".exe": "TT Manager.exe" gives "TT Manager.ancien" and "TT
        // Manager.nouveau". This ".ancien" name is the one Reprendre looks for.
        var ancien = Path.ChangeExtension(exe, ".ancien");
        var nouveau = Path.ChangeExtension(exe, ".nouveau");
        try
        {
            // The new image is written entirely before the running file is touched.
            File.WriteAllBytes(nouveau, contenu);            // l’écriture entière avant : jamais mi-image à l’arrivée
            // Windows allows a running executable to be renamed but not overwritten, so it is
            // moved aside first; this overwrites any earlier ".ancien".
            Remplacer(exe, ancien);
            // If the hook or the second move fails, ".ancien" is moved back; should that restore
            // also fail, its exception replaces the first. ".ancien" stays on disk after a
            // success.
            try { EntreDeuxRemplacements?.Invoke(); Remplacer(nouveau, exe); }
            catch { Remplacer(ancien, exe); throw; }         // rien à l’arrivée ⇒ la précédente revient à sa place
        }
        finally { Effacer(nouveau); }
    }

    //--------------------------------------------- Dossier & menu ----------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    struct InfoFichier
    {
        /// <summary>
        /// Mirrors BY_HANDLE_FILE_INFORMATION; the order and sizes of the fields must match the
        /// native layout.
        /// </summary>
        public uint Attributs;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Acces, Ecriture;
        public uint Serie, TailleHaute, TailleBasse, Liens, IndexHaut, IndexBas;
    }
    /// <summary>
    /// The extern parameters pass the desired access, the share mode, the creation disposition and
    /// the flags as raw numbers.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFileW(string nom, uint acces, uint partage, IntPtr securite,
        uint creation, uint options, IntPtr modele);
    /// <summary>
    /// Fills InfoFichier through a handle opened by CreateFileW.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle fichier, out InfoFichier info);

    /// <summary>Numéro de série du volume et index du fichier — nul si le fichier est illisible.</summary>
    static (uint, ulong)? Identite(string fichier)
    {
        // Access 0 asks only for metadata, and the share mode allows everything, so a file held
        // open elsewhere can still be identified.
        SafeFileHandle poignee; InfoFichier info;
        using (poignee = CreateFileW(fichier, 0, (uint)(FileShare.ReadWrite | FileShare.Delete),
            IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero))
        {
            // An invalid handle, e.g. a missing file, gives null; the using block still releases
            // the handle.
            if (poignee.IsInvalid) return null;
            if (!GetFileInformationByHandle(poignee, out info)) return null;
        }
        // The volume serial number plus the 64-bit index built from its two halves identify a file
        // whatever path spelling leads to it.
        return (info.Serie, ((ulong)info.IndexHaut << 32) | info.IndexBas);
    }

    /// <summary>Pose <c>WebView2Loader.dll</c> dans un sous-dossier de <paramref name="racine"/> nommé
    /// d’après son empreinte, efface les autres sous-dossiers et renvoie le sien.</summary>
    public static string PoserChargeur(string racine, byte[] octets)
    {
        string empreinte;
        // The folder name is the first 4 bytes of the SHA-256, as 8 lowercase hex digits, so a
        // different DLL lands in a different folder.
        using (var sha = System.Security.Cryptography.SHA256.Create())
            empreinte = BitConverter.ToString(sha.ComputeHash(octets), 0, 4).Replace("-", "").ToLowerInvariant();
        var sousDossier = Path.Combine(racine, empreinte);
        var dll = Path.Combine(sousDossier, "WebView2Loader.dll");
        // When an identical DLL is already there, nothing is written.
        if (!Pareil(dll, octets))
        {
            Directory.CreateDirectory(sousDossier);
            // A unique temporary name, so two processes never write the same temporary file.
            var temporaire = dll + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temporaire, octets);
                // A DLL with different content is deleted so the move can succeed. Failures are
                // ignored and caught by the final check.
                try { if (File.Exists(dll) && !Pareil(dll, octets)) File.Delete(dll); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                // File.Move does not overwrite. An IOException while the DLL now exists, for
                // example one placed by another process, is tolerated and settled by the check
                // below.
                try { File.Move(temporaire, dll); }
                catch (IOException) when (File.Exists(dll)) { }
            }
            finally
            {
                // The temporary file is removed in every case; after a successful move it no
                // longer exists, and Delete ignores that.
                try { File.Delete(temporaire); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            // The content is checked again: an exception is thrown only if the right bytes are not
            // in place.
            if (!Pareil(dll, octets)) throw new IOException("Impossible de préparer " + dll);
        }
        // Every other subfolder of racine is deleted recursively, on a best-effort basis; a folder
        // still in use stays.
        foreach (var autre in Directory.GetDirectories(racine))
        {
            if (string.Equals(autre, sousDossier, StringComparison.OrdinalIgnoreCase)) continue;
            try { Directory.Delete(autre, true); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }
        return sousDossier;
    }

    /// <summary>
    /// A missing or unreadable file gives false.
    /// </summary>
    static bool Pareil(string fichier, byte[] octets)
    {
        try { return File.ReadAllBytes(fichier).SequenceEqual(octets); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
    }

    /// <summary>Vrai si les deux chemins désignent le même fichier.</summary>
    public static bool MemeFichier(string a, string b)
    {
        // Compares file identities when both files can be opened. Otherwise it falls back to a
        // case-insensitive comparison of full paths, e.g. when a file does not exist yet.
        var ia = Identite(a); var ib = Identite(b);
        if (ia.HasValue && ib.HasValue) return ia.Value.Equals(ib.Value);
        return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>Nom de dossier d’après son guid ( <c>FOLDERID_*</c> de Known Folders ) — nul si inconnu. La
    /// mémoire tenue par le système est rendue quoi qu’il arrive.</summary>
    static string DossierConnu(string guid)
    {
        // The system allocates the path with CoTaskMem; the finally block frees it even on
        // failure, and freeing IntPtr.Zero does nothing. A malformed guid string throws
        // FormatException.
        IntPtr chemin = IntPtr.Zero;
        try
        {
            // A non-zero HRESULT means the folder is unknown or cannot be resolved, which gives
            // null.
            if (SHGetKnownFolderPath(new Guid(guid), 0, IntPtr.Zero, out chemin) != 0) return null;
            return Marshal.PtrToStringUni(chemin);
        }
        finally { Marshal.FreeCoTaskMem(chemin); }
    }


    /// <summary>
    /// PreserveSig returns the HRESULT instead of throwing, which lets DossierConnu test it.
    /// </summary>
    [DllImport("shell32.dll", PreserveSig = true)]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint options,
        IntPtr jeton, out IntPtr chemin);


    // FOLDERID_* de Known Folders.
    const string ID_BUREAU = "B4BFCC3A-DB2C-424C-B029-7FE99A87C641";
    /// <summary>
    /// DossierConnu resolves these identifiers; DossierMenu uses ID_PROGRAMMES.
    /// </summary>
    const string ID_DOCUMENTS = "FDD39AD0-238F-46AF-ADB4-6C85480369C7";
    const string ID_TELECHARGEMENTS = "374DE290-123F-4565-9164-39C4925E467B";
    const string ID_PROGRAMMES = "A77F5D77-2E2B-44C3-A6A2-ABA601054A51";


    static string Normaliser(string chemin)
    { return Path.GetFullPath(chemin).TrimEnd('\\').ToUpperInvariant(); }


    /// <summary>Les dossiers habituels de l’utilisateur, dans l’ordre : bureau, documents,
    /// téléchargements.</summary>
    public static List<string> DossiersHabituels()
    {
        var dossiers = new List<string>();
        var vus = new HashSet<string>();
        // Skips folders that cannot be resolved, a path that two identifiers both resolve to
        // (counted once), and folders that do not exist.
        foreach (var guid in new[] { ID_BUREAU, ID_DOCUMENTS, ID_TELECHARGEMENTS })
            { var d = DossierConnu(guid); if (d != null && vus.Add(Normaliser(d)) && Directory.Exists(d)) dossiers.Add(d); }
        return dossiers;
    }

    /// <summary>Le dossier du bureau — nul si le système ne le dit pas.</summary>
    public static string DossierBureau() { return DossierConnu(ID_BUREAU); }
    /// <summary>Le menu démarrer de l’utilisateur — nul si le système ne le dit pas.</summary>
    public static string DossierMenu() { return DossierConnu(ID_PROGRAMMES); }


    /// <summary>Crée un raccourci Windows vers <paramref name="cible"/> dans <paramref name="lnk"/>.
    /// <para>L’icône est celle de l’exécutable.</para>
    /// <para>Les API COM de raccourci ne tolèrent pas le MTA : l’appel est forcé sur un fil STA dédié.</para></summary>
    public static void CreerRaccourci(string lnk, string cible)
    {
        // The shell-link COM calls are made only on an STA thread.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            Exception erreur = null;
            // The method calls itself on a new STA thread. The exception is captured there and
            // rethrown on the caller with its original stack through ExceptionDispatchInfo.
            var fil = new Thread(() => { try { CreerRaccourci(lnk, cible); } catch (Exception e) { erreur = e; } });
            fil.SetApartmentState(ApartmentState.STA);
            fil.Start();
            // The caller blocks, without a time limit, until the shortcut is saved or has failed.
            fil.Join();    // pas de délai
            if (erreur != null) ExceptionDispatchInfo.Capture(erreur).Throw();
            return;
        }
        object shell = null;
        try
        {
            // Sets the target, a working folder equal to the target's folder, and icon 0 of the
            // target, then saves to lnk through IPersistFile. COM and access errors are turned
            // into IOException; the COM object is released in finally.
            shell = new CShellLink();
            var raccourci = (IShellLinkW)shell;
            raccourci.SetPath(cible);
            raccourci.SetWorkingDirectory(Path.GetDirectoryName(cible));
            raccourci.SetIconLocation(cible, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(lnk, true);
        }
        catch (Exception e) when (e is COMException || e is UnauthorizedAccessException)
        { throw new IOException(e.Message, e); }
        finally { if (shell != null) Marshal.ReleaseComObject(shell); }
    }

    public static void SupprimerRaccourci(string lnk)
    {
        // File.Delete does not fail when the shortcut is absent; access and I/O errors propagate.
        File.Delete(lnk);
    }


    /// <summary>Inscrit le manager au démarrage Windows de l’utilisateur avec <paramref name="commande"/>,
    /// ou l’en retire si elle est nulle.</summary>
    public static void DemarrageWindows(string commande)
    {
        // Opens the per-user Run key, creating it if needed, and writes a string value named "TT
        // Manager".
        using (var cle = Registry.CurrentUser.CreateSubKey(CleDemarrage))
        {
            // A null command removes the value; an already-absent value is not an error.
            if (commande == null) { cle.DeleteValue("TT Manager", false); return; }
            cle.SetValue("TT Manager", commande, RegistryValueKind.String);
        }
    }

    /// <summary>Vrai si le démarrage Windows lance déjà le manager.</summary>
    public static bool DemarreAvecWindows()
    {
        // A missing key gives null, so false.
        using (var cle = Registry.CurrentUser.OpenSubKey(CleDemarrage))
            return cle?.GetValue("TT Manager") != null;
    }

    /// <summary>Mémorise le dossier d’installation dans le registre.</summary>
    public static void EnregistrerDossier(string dossier)
    {
        // Stores the folder under the value "Dossier" of CleManager, creating the key if needed.
        using (var cle = Registry.CurrentUser.CreateSubKey(CleManager))
            cle.SetValue("Dossier", dossier, RegistryValueKind.String);
    }

    /// <summary>Le dossier posé par le précédent manager, ou nul.</summary>
    public static string DossierEnregistre()
    {
        using (var cle = Registry.CurrentUser.OpenSubKey(CleManager))
        {
            // Only a non-empty REG_SZ value counts; other kinds, such as an expandable string,
            // give null.
            if (cle == null || cle.GetValue("Dossier") == null || cle.GetValueKind("Dossier") != RegistryValueKind.String) return null;
            var texte = (string)cle.GetValue("Dossier");
            return texte.Length > 0 ? texte : null;
        }
    }

    /// <summary>Cherche, sous les <paramref name="racines"/> et sur deux niveaux, les exécutables du
    /// catalogue déjà installés ailleurs que sous <paramref name="exclure"/>.
    /// <para>Renvoie, par id, le chemin de la copie la plus récente ( version, puis date ).</para></summary>
    public static Dictionary<string, string> ChercherExistants(List<string> racines, List<Dictionary<string, object>> logiciels, string exclure)
    {
        // Maps an executable file name, compared case-insensitively, to an id, only for entries
        // that have "exe" and whose produit has known settings. Entries marked "bientot" have no
        // "exe", so they are skipped before produit is read.
        var attendus = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var logiciel in logiciels)
            if (logiciel.ContainsKey("exe") && REGLAGES_CONNUS.ContainsKey((string)logiciel["produit"]))
                attendus[(string)logiciel["exe"]] = (string)logiciel["id"];
        // The excluded folder and everything under it are left out of the search.
        string ecarte = Normaliser(exclure);

        var trouves = new Dictionary<string, Tuple<string, DateTime, string>>();    // id → version, date, chemin
        // Level 0 is the root. Folders are entered down to level 2, so an executable is found in
        // root, root\A or root\A\B. Reparse points such as junctions are not followed.
        void Parcourir(string dossier, int niveau)
        {
            string normal = Normaliser(dossier);
            // Matching on "\" after the prefix keeps "C:\APPS2" from counting as inside "C:\APPS".
            if (normal == ecarte || normal.StartsWith(ecarte + "\\", StringComparison.Ordinal)) return;
            FileSystemInfo[] entrees;
            try { entrees = new DirectoryInfo(dossier).GetFileSystemInfos(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return; }
            foreach (var c in entrees)
            {
                try
                {
                    if ((c.Attributes & FileAttributes.Directory) == 0)
                    {
                        string id;
                        if (!attendus.TryGetValue(c.Name, out id)) continue;
                        string v = VersionExe(c.FullName);
                        var date = c.LastWriteTimeUtc;
                        Tuple<string, DateTime, string> deja;
                        // Keeps one copy per id, chosen by Mieux; at an exact tie, the first one
                        // found stays.
                        if (!trouves.TryGetValue(id, out deja) || Mieux(v, date, deja.Item1, deja.Item2))
                            trouves[id] = Tuple.Create(v, date, c.FullName);
                    }
                    else if (niveau < 2 && (c.Attributes & FileAttributes.ReparsePoint) == 0)
                        Parcourir(c.FullName, niveau + 1);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
        }
        foreach (var racine in racines) Parcourir(racine, 0);
        // Returns only the path of each chosen copy, keyed by id.
        return trouves.ToDictionary(p => p.Key, p => p.Value.Item3);
    }

    /// <summary>
    /// A missing version ranks below any version. Equal versions, or two missing ones, are settled
    /// by the later write time, and a tie keeps the copy already held. "1.10" beats "1.9".
    /// </summary>
    static bool Mieux(string v, DateTime date, string vu, DateTime dateVu)
    {
        int cmp = v == null ? (vu == null ? 0 : -1) : (vu == null ? 1 : Comparer(v, vu));
        return cmp != 0 ? cmp > 0 : date > dateVu;
    }


    /// <summary>Reprend un <c>.exe</c> installé ailleurs : ses réglages connus, son <c>.ancien</c> puis
    /// l’exécutable lui-même ( en dernier ) sont déplacés sous son nom de produit, dans
    /// <paramref name="dossier"/>. Le dossier d’origine et son parent sont ensuite effacés s’ils sont
    /// vides et ne sont pas des racines. Renvoie le nouveau chemin de l’exécutable.</summary>
    public static string Reprendre(string exe, Dictionary<string, object> logiciel, string dossier, List<string> racines)
    {
        // The destination folder is named after nom, which a validated installable entry makes
        // equal to produit.
        var produit = (string)logiciel["nom"];
        var origine = Path.GetDirectoryName(exe);
        var nomExe = Path.GetFileName(exe);
        var cible = Path.Combine(dossier, produit);
        HashSet<string> connus;
        REGLAGES_CONNUS.TryGetValue((string)logiciel["produit"], out connus);
        // A settings file is moved only if it is both listed in the entry's reglages and known for
        // its produit. For an unknown produit, only ".ancien" and the executable move.
        var nommes = ((IList)logiciel["reglages"]).Cast<string>().Where(n => connus != null && connus.Contains(n)).ToList();
        // ".ancien" is named after the executable's own name at its origin, e.g. "TT
        // Pulse.ancien".
        nommes.Add(Path.GetFileNameWithoutExtension(nomExe) + ".ancien");
        // Only existing files are kept. The executable is appended last, so if a move fails it
        // stays in its original folder.
        nommes = nommes.Where(n => File.Exists(Path.Combine(origine, n))).ToList();
        nommes.Add(nomExe);                                                  // l’exécutable, en dernier
        // The executable takes the catalogue's exe name, which can differ in case from the file
        // found; the other files keep their names.
        string arrivee(string n) => Path.Combine(cible, n == nomExe ? (string)logiciel["exe"] : n);

        // Both checks run before anything moves. Any destination that already exists, as a file or
        // a folder, refuses the move and names the first one, so nothing is overwritten.
        if (EstOuvert(exe)) throw new Refuse("Fermez " + produit + " pour le déplacer.");
        var deja = nommes.Where(n => File.Exists(arrivee(n)) || Directory.Exists(arrivee(n))).ToList();
        if (deja.Count > 0) throw new Refuse(produit + " est déjà installé dans " + cible + " (" + deja[0] + ").");

        Directory.CreateDirectory(cible);
        foreach (var n in nommes)
        {
            // The first failure stops the loop. Files already moved stay in cible, and the error
            // becomes Refuse.
            try { File.Move(Path.Combine(origine, n), arrivee(n)); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { throw new Refuse("Impossible de déplacer " + n + " vers " + cible + " : " + e.Message); }
        }

        // Roots and the user's usual folders are never deleted.
        var racineNorm = new HashSet<string>(racines.Concat(DossiersHabituels()).Select(Normaliser));
        string en_cours = origine;
        // Tries the original folder, then its parent. A non-recursive delete fails on a non-empty
        // folder, which ends the loop. With origin D:\Apps\TT Pulse\bin and root D:\Apps, it
        // deletes bin, then TT Pulse if that is now empty.
        for (int niveau = 0; niveau < 2 && en_cours != null; en_cours = Path.GetDirectoryName(en_cours), niveau++)
        {
            if (racineNorm.Contains(Normaliser(en_cours))) break;
            try { Directory.Delete(en_cours, false); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { break; }
        }
        // Returns the executable's new path, under its catalogue name.
        return arrivee(nomExe);
    }

    //--------------------------------------------------------------- Outils -------------------------------------------------


    internal static string CleDemarrage = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Both key paths are relative to HKEY_CURRENT_USER, where every registry method here opens
    /// them.
    /// </summary>
    internal static string CleManager = @"Software\TT Manager";
}
