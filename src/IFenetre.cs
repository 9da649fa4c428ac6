/// <summary>
/// Window operations: close, pick a folder, copy text, and show a notification.
/// </summary>
interface IFenetre
{
        void Fermer();
        string ChoisirDossier();
        bool Copier(string texte);
        void Notifier(string titre, string texte);
}
