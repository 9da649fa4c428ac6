/*
 * Hosts the application's HTML interface in a WPF window through WebView2 and bridges it to the
 * Manager. Ouvrir prepares the WebView2 loader, checks for the runtime, then runs the window's
 * message loop. When the page first finishes loading, Manager.Demarrer starts on a worker thread.
 * Page messages carry a number, a name and arguments; Pont.Appeler answers them off the UI thread,
 * and the reply returns tagged with the same number. Public methods marshal onto the window's
 * dispatcher and check fermee, so calls arriving after closing do nothing or return null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

internal sealed class Fenetre : Window, IFenetre, System.Windows.Forms.IWin32Window
{
    private static readonly string DONNEES = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TT Manager");

    public static bool Ouvrir(Manager m, bool misAJour)
    {
        try
        {
            // The loader DLL is written from an embedded resource into the local data folder and
            // loaded from there; any failure here gets the loader message.
            CoreWebView2Environment.SetLoaderDllFolderPath(Installation.PoserChargeur(Path.Combine(DONNEES, "WebView2Loader"), Program.Ressource("WebView2Loader.dll")));
        }
        catch (Exception e)
        {
            return Chargeur(e);
        }
        try
        {
            // A null version string means no runtime; it is turned into an exception so the
            // general catch below shows the same message as a missing runtime.
            if (CoreWebView2Environment.GetAvailableBrowserVersionString() == null)
            {
                throw new WebView2RuntimeNotFoundException();
            }
        }
        catch (Exception e) when (e is DllNotFoundException || e is BadImageFormatException)
        {
            return Chargeur(e);
        }
        catch (Exception)
        {
            MessageBox.Show("TT Manager a besoin de Microsoft Edge WebView2, absent de ce PC. Installez-le depuis https://go.microsoft.com/fwlink/p/?LinkId=2124703 puis relancez TT Manager.", "TT Manager", MessageBoxButton.OK, MessageBoxImage.Hand);
            return false;
        }
        Fenetre f = new Fenetre(m, misAJour);
        m.Fenetre = f;
        // Run blocks until the window closes, so true is returned only afterwards.
        new System.Windows.Application().Run(f);
        return true;
    }

    private static bool Chargeur(Exception e)
    {
        MessageBox.Show("TT Manager n'a pas pu préparer WebView2 (antivirus ?) : " + e.Message + ". Ajoutez le dossier " + DONNEES + " aux exceptions de l'antivirus puis relancez TT Manager.", "TT Manager", MessageBoxButton.OK, MessageBoxImage.Hand);
        return false;
    }

    private readonly Manager m;
    private readonly FenetreCachee alertes = new FenetreCachee();
    private readonly bool misAJour;
    /// <summary>
    /// Set by the first navigation, which is the page itself; later top-level navigations go to the
    /// browser.
    /// </summary>
    private bool partie;
    /// <summary>
    /// Keeps Demarrer to a single start even if NavigationCompleted fires again.
    /// </summary>
    private bool chargee;
    /// <summary>
    /// Set in Closed and read on the dispatcher thread before touching the view, the dialogs or the
    /// notifications.
    /// </summary>
    private bool fermee;

    private readonly WebView2 vue = new WebView2
    {
        CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(DONNEES, "WebView2") },
        DefaultBackgroundColor = System.Drawing.Color.FromArgb(5, 13, 28)
    };

    private Fenetre(Manager m, bool misAJour)
    {
        this.m = m;
        this.misAJour = misAJour;
        Title = "TT Manager";
        Width = 1280;
        Height = 820;
        MinWidth = 1000;
        MinHeight = 640;
        Background = new SolidColorBrush(Color.FromRgb(5, 13, 28));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = vue;
        vue.CoreWebView2InitializationCompleted += Initialisee;
        // Closing is refused while the Manager reports an update in progress.
        Closing += delegate (object s, CancelEventArgs e) { e.Cancel = m.MajEnCours; };
        Closed += delegate (object s, EventArgs e)
        {
            fermee = true;
            alertes.Dispose();
        };
        Loaded += delegate
        {
            try
            {
                // Initialization failures arrive later through Initialisee; only exceptions thrown
                // synchronously by this call are caught here.
                vue.EnsureCoreWebView2Async();
            }
            catch (Exception e)
            {
                Echec(e.Message);
            }
        };
    }

    private static string Page()
    {
        // The page loads from a string, so the logo is inlined as a data URI in place of the
        // {{LOGO}} marker.
        return Encoding.UTF8.GetString(Program.Ressource("interface.html")).Replace("{{LOGO}}", "data:image/png;base64," + Convert.ToBase64String(Program.Ressource("logo.png")));
    }

    private void Echec(string message)
    {
        MessageBox.Show(this, "TT Manager ne peut pas afficher sa fenêtre : " + message, "TT Manager", MessageBoxButton.OK, MessageBoxImage.Hand);
        Close();
    }

    private void Initialisee(object s, CoreWebView2InitializationCompletedEventArgs e)
    {
        // Initialization can complete after the window has already closed.
        if (fermee)
        {
            return;
        }
        if (!e.IsSuccess)
        {
            Echec(e.InitializationException.Message);
            return;
        }
        CoreWebView2Settings reglages = vue.CoreWebView2.Settings;
        reglages.AreDevToolsEnabled = false;
        reglages.AreDefaultContextMenusEnabled = false;
        reglages.AreBrowserAcceleratorKeysEnabled = false;
        vue.CoreWebView2.NewWindowRequested += delegate (object o, CoreWebView2NewWindowRequestedEventArgs a)
        {
            a.Handled = true;
            Navigateur(a.Uri);
        };
        // Les liens externes s'ouvrent dans le navigateur par défaut, jamais dans l'application.
        vue.CoreWebView2.NavigationStarting += delegate (object o, CoreWebView2NavigationStartingEventArgs a)
        {
            if (!partie)
            {
                partie = true;
                return;
            }
            a.Cancel = true;
            Navigateur(a.Uri);
        };
        vue.CoreWebView2.FrameNavigationStarting += delegate (object o, CoreWebView2NavigationStartingEventArgs a)
        {
            a.Cancel = true;
        };
        vue.CoreWebView2.NavigationCompleted += delegate (object o, CoreWebView2NavigationCompletedEventArgs a)
        {
            if (chargee)
            {
                return;
            }
            chargee = true;
            // Demarrer runs on the thread pool so the window keeps responding.
            Task.Run(delegate { m.Demarrer(misAJour); });
        };
        vue.CoreWebView2.WebMessageReceived += Message;
        vue.CoreWebView2.NavigateToString(Page());
    }

    private void Message(object s, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Dictionary<string, object> req;
        try
        {
            req = new JavaScriptSerializer().DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
        }
        catch (Exception)
        {
            return;
        }
        object appel;
        object nom;
        // Requests without an int n are dropped, since no reply could be matched to them.
        if (req == null || !req.TryGetValue("n", out appel) || !(appel is int))
        {
            return;
        }
        req.TryGetValue("nom", out nom);
        object args;
        bool avecArgs = req.TryGetValue("args", out args);
        // Le pont s'exécute hors du thread de la fenêtre.
        Task.Run(delegate
        {
            // args doit être un tableau.
            string reponse = avecArgs && args != null && !(args is object[]) ? new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "erreur", string.Format("{0} : arguments invalides", nom) } }) : Pont.Appeler(m, nom as string, args as object[]);
            // The reply must be posted from the UI thread; fermee is checked there because the
            // window may close while the call runs.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                try
                {
                    if (!fermee)
                    {
                        // Puts n into the reply object by dropping the reply's opening brace: n 7
                        // and {"ok":true} give {"n":7,"ok":true}.
                        vue.CoreWebView2.PostWebMessageAsJson("{\"n\":" + appel.ToString() + "," + reponse.Substring(1));
                    }
                }
                catch (Exception)
                {
                    // Fenêtre en cours de fermeture : la réponse n'a plus à arriver.
                }
            }));
        });
    }

    private static void Navigateur(string adresse)
    {
        Uri u;
        // Only absolute http and https addresses are opened; anything else is silently ignored.
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }
        try
        {
            // Process.Start renvoie null quand aucun nouveau processus n'est lancé : pas une erreur.
            Process p = Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            if (p != null)
            {
                p.Dispose();
            }
        }
        catch (Exception e) when (e is Win32Exception || e is IOException)
        {
        }
    }

    public void Fermer()
    {
        // Invoke blocks the calling thread until Close has run on the UI thread.
        Dispatcher.Invoke(new Action(delegate
        {
            if (!fermee)
            {
                Close();
            }
        }));
    }

    public string ChoisirDossier()
    {
        return Dispatcher.Invoke(delegate
        {
            if (fermee)
            {
                return null;
            }
            using (System.Windows.Forms.FolderBrowserDialog d = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The window owns the dialog through its IWin32Window handle; cancelling returns
                // null.
                return d.ShowDialog(this) == System.Windows.Forms.DialogResult.OK ? d.SelectedPath : null;
            }
        });
    }

    public bool Copier(string texte)
    {
        return Dispatcher.Invoke(delegate
        {
            try
            {
                System.Windows.Clipboard.SetText(texte);
                return true;
            }
            catch (COMException)
            {
                // A COMException from the clipboard becomes false instead of reaching the caller.
                return false;
            }
        });
    }

    public void Notifier(string titre, string texte)
    {
        Dispatcher.Invoke(delegate
        {
            if (!fermee)
            {
                alertes.Notifier(titre, texte);
            }
        });
    }

    IntPtr System.Windows.Forms.IWin32Window.Handle
    {
        get
        {
            // Gives WinForms dialogs the WPF window's native handle as their owner.
            return new WindowInteropHelper(this).Handle;
        }
    }
}

internal class Annule : Exception
{
    public Annule() : base("Annulé") { }
}

internal class ErreurReseau : IOException
{
    /// <summary>
    /// Deriving from IOException lets handlers for I/O errors also catch network errors.
    /// </summary>
    public ErreurReseau(string message, Exception cause) : base(message, cause) { }
}

internal class Refuse : Exception
{
    public Refuse(string message) : base(message) { }
}
