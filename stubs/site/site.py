#!/usr/bin/env python3
"""Stand-in for the publisher's site (https://editeur.example/logiciel/), which can't be reached here.

It builds a site folder the way TT Manager reads it: catalogue.json, and for each program its signed
version file, its exe, logo and capture; manager-version.json and manager.exe for TT Manager itself.
Each exe is a real small program built with mcs for its version, so that FileVersionInfo reads it back.
Version files are signed with an Ed25519 key made here (the cryptography package). Not part of the program.

  site.py construire DIR            makes DIR/www and a new key; prints the public key in hex
  site.py publier DIR ID VERSION [NOTE ...]
                                    publishes a newer version of a program (ID, or "manager")
  site.py servir DIR [--port N]     serves DIR/www on 127.0.0.1 (port N, default a free one);
                                    prints its address, then serves until stopped
"""
import base64, functools, hashlib, http.server, json, os, subprocess, sys, tempfile

from cryptography.hazmat.primitives import serialization
from cryptography.hazmat.primitives.asymmetric.ed25519 import Ed25519PrivateKey

# What the site offers at first: TT Pulse and TT Table (whose settings files TT Manager knows) and one
# program announced for later.
LOGICIELS = [
    {"id": "tt-pulse", "nom": "TT Pulse", "description": "Le suivi des matchs en direct.",
     "points": ["Scores en direct", "Alertes"], "reglages": ["live.ini", "choix.json", "couleurs.json"],
     "version": "1.2.0", "nouveautes": {"1.1.0": ["Alertes par joueur"], "1.2.0": ["Nouvelles couleurs"]}},
    {"id": "tt-table", "nom": "TT Table", "description": "Les tableaux de compétition.",
     "points": ["Poules", "Tableaux"], "reglages": ["table.ini"],
     "version": "2.0.1", "nouveautes": {"2.0.1": ["Correction des poules"]}},
]
BIENTOT = {"id": "tt-coach", "nom": "TT Coach", "bientot": True, "description": "Bientôt disponible.",
           "points": ["Séances"], "logo": "tt-coach/logo.png"}
MANAGER = {"produit": "TT Manager", "version": "manager-version.json", "fichier": "manager.exe"}
# A plain 1x1 PNG for the logos and captures (the art is the publisher's).
PNG = base64.b64decode("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==")


def www(dossier):
    return os.path.join(dossier, "www")


def cle(dossier):
    with open(os.path.join(dossier, "cle.pem"), "rb") as f:
        return serialization.load_pem_private_key(f.read(), None)


def exe(produit, version, arrivee):
    """A small real program whose file version is `version`."""
    with tempfile.TemporaryDirectory() as t:
        source = os.path.join(t, "p.cs")
        with open(source, "w", encoding="utf-8") as f:
            f.write('using System.Reflection;\n[assembly: AssemblyTitle("%s")]\n[assembly: AssemblyVersion("%s")]\n'
                    '[assembly: AssemblyFileVersion("%s")]\n'
                    'class Programme { static void Main() { System.Console.WriteLine("%s %s"); } }\n'
                    % (produit, version, version, produit, version))
        subprocess.run(["mcs", "-nologo", "-out:" + arrivee, source], check=True)


def publier(dossier, produit, chemin_version, chemin_exe, version, notes):
    """Builds the exe, then writes its version file, signed over "produit version sha256"; `notes`
    ({version: lines}) join the release notes already published."""
    racine = www(dossier)
    fichier = os.path.join(racine, chemin_exe)
    os.makedirs(os.path.dirname(fichier), exist_ok=True)
    exe(produit, version, fichier)
    with open(fichier, "rb") as f:
        contenu = f.read()
    sha256 = hashlib.sha256(contenu).hexdigest()
    chemin = os.path.join(racine, chemin_version)
    nouveautes = {}
    if os.path.exists(chemin):
        with open(chemin, encoding="utf-8") as f:
            nouveautes = json.load(f).get("nouveautes", {})
    nouveautes.update(notes)
    signature = cle(dossier).sign(("%s %s %s" % (produit, version, sha256)).encode("utf-8")).hex()
    info = {"version": version, "sha256": sha256, "signature": signature, "taille": len(contenu),
            "nouveautes": nouveautes}
    with open(chemin + ".tmp", "w", encoding="utf-8") as f:
        json.dump(info, f, ensure_ascii=False)
    os.replace(chemin + ".tmp", chemin)


def construire(dossier, version_manager="1.0.0"):
    os.makedirs(www(dossier), exist_ok=True)
    privee = Ed25519PrivateKey.generate()
    with open(os.path.join(dossier, "cle.pem"), "wb") as f:
        f.write(privee.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                                     serialization.NoEncryption()))
    catalogue = []
    for l in LOGICIELS:
        id_ = l["id"]
        entree = {k: l[k] for k in ("id", "nom", "description", "points", "reglages")}
        entree.update({"produit": l["nom"], "exe": l["nom"] + ".exe", "version": id_ + "/version.json",
                       "fichier": id_ + "/" + id_ + ".exe", "logo": id_ + "/logo.png",
                       "capture": id_ + "/capture.png"})
        catalogue.append(entree)
        publier(dossier, l["nom"], entree["version"], entree["fichier"], l["version"], l["nouveautes"])
    catalogue.append(BIENTOT)
    for l in catalogue:
        for champ in ("logo", "capture"):
            if champ in l:
                os.makedirs(os.path.dirname(os.path.join(www(dossier), l[champ])), exist_ok=True)
                with open(os.path.join(www(dossier), l[champ]), "wb") as f:
                    f.write(PNG)
    with open(os.path.join(www(dossier), "catalogue.json"), "w", encoding="utf-8") as f:
        json.dump({"logiciels": catalogue}, f, ensure_ascii=False)
    publier_id(dossier, "manager", version_manager, [])
    return privee.public_key().public_bytes(serialization.Encoding.Raw, serialization.PublicFormat.Raw).hex()


def publier_id(dossier, id_, version, lignes):
    notes = {version: lignes} if lignes else {}
    if id_ == "manager":
        return publier(dossier, MANAGER["produit"], MANAGER["version"], MANAGER["fichier"], version, notes)
    with open(os.path.join(www(dossier), "catalogue.json"), encoding="utf-8") as f:
        l = next(x for x in json.load(f)["logiciels"] if x["id"] == id_)
    publier(dossier, l["produit"], l["version"], l["fichier"], version, notes)


def servir(dossier, port):
    class Silencieux(http.server.SimpleHTTPRequestHandler):
        def log_message(self, *args):
            pass
    serveur = http.server.ThreadingHTTPServer(("127.0.0.1", port),
                                              functools.partial(Silencieux, directory=www(dossier)))
    print("http://127.0.0.1:%d/" % serveur.server_address[1], flush=True)
    serveur.serve_forever()


def main(a):
    if len(a) >= 2 and a[0] == "construire":
        print(construire(a[1], *a[2:3]))
    elif len(a) >= 4 and a[0] == "publier":
        publier_id(a[1], a[2], a[3], a[4:])
    elif len(a) >= 2 and a[0] == "servir":
        servir(a[1], int(a[a.index("--port") + 1]) if "--port" in a else 0)
    else:
        print(__doc__, file=sys.stderr)
        return 2
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
