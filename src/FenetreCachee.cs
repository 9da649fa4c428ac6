/*
 * Acts as a window when none is shown: Fermer, ChoisirDossier and Copier do nothing and return
 * nothing, null or false, while Notifier shows a tray balloon tip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
sealed class FenetreCachee : IFenetre, IDisposable
{
        NotifyIcon icone;

        public void Fermer() { }
        public string ChoisirDossier() { return null; }
        public bool Copier(string texte) { return false; }

        public void Notifier(string titre, string texte)
        {
                try
                {
                        // The tray icon is made on the first notification and reused after that.
                        // Any failure while notifying is swallowed.
                        icone = icone ?? new NotifyIcon
                        {
                                Icon = Icon.ExtractAssociatedIcon(Manager.Exe),
                                Text = "TT Manager", Visible = true,
                        };
                        icone.ShowBalloonTip(10000,
                                titre.Length > 63 ? titre.Substring(0, 63) : titre,
                                texte.Length > 255 ? texte.Substring(0, 255) : texte,
                                ToolTipIcon.None);
                }
                catch (Exception) { }
        }

        public void Dispose() { if (icone != null) icone.Dispose(); }
}
