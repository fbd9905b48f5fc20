# Stand-in : accès partagé des outils Windows simulés de stubs/bin au PC simulé, le fichier JSON
# nommé par WINDOWS_HOST (une copie de stubs/machine.json), relu et réécrit à chaque appel.
import json, os, sys, datetime

def path():
    p = os.environ.get("WINDOWS_HOST")
    if not p:
        sys.exit("WINDOWS_HOST ne désigne aucun PC simulé (copie de stubs/machine.json).")
    return p

def load():
    with open(path(), encoding="utf-8") as f:
        return json.load(f)

def save(pc):
    with open(path(), "w", encoding="utf-8") as f:
        json.dump(pc, f, indent=2, ensure_ascii=False)

def now():
    return datetime.datetime.now().isoformat(timespec="seconds")
