using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.JigWorkshop.GLB
{
    // The meshes, materials and textures made from one .glb, shared by the import handles of every element that
    // shows them (an element and its duplicates); destroyed when the last handle lets go.
    public class GltfImport
    {
        readonly List<Object> _assets;
        int _users = 1;

        public GltfImport(List<Object> assets)
        {
            _assets = assets;
        }

        public bool IsDisposed => _users <= 0;

        internal void AddUser() => _users++;

        internal void RemoveUser()
        {
            if (--_users > 0) return;
            foreach (Object asset in _assets)
                if (asset != null) Object.Destroy(asset);
            _assets.Clear();
        }
    }
}
