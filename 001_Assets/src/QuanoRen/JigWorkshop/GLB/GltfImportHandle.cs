using UnityEngine;

namespace QuanoRen.JigWorkshop.GLB
{
    // Holds a share of a .glb import on the object that shows it; the import's assets live while any handle holds
    // them. A handle can pass its share on (ReleaseImport then SetImport) or take a new share of another's.
    public class GltfImportHandle : MonoBehaviour
    {
        GltfImport _import;

        public GltfImport Import => _import;

        // Takes over a share of the import (a fresh import's first share, or one another handle released).
        public void SetImport(GltfImport import)
        {
            if (_import == import) return;
            _import?.RemoveUser();
            _import = import;
        }

        // Gives up this handle's share without freeing it, for another handle to take over.
        public GltfImport ReleaseImport()
        {
            GltfImport import = _import;
            _import = null;
            return import;
        }

        // Takes a share of the import another handle holds, so both keep its assets alive.
        public void ShareImportFrom(GltfImportHandle other)
        {
            if (other == null || other._import == null || other._import == _import) return;
            _import?.RemoveUser();
            _import = other._import;
            _import.AddUser();
        }

        void OnDestroy()
        {
            _import?.RemoveUser();
            _import = null;
        }
    }
}
