using UnityEngine;

namespace QuanoRen.Patterns
{
    // Base of the app's managers: one live instance, reached through Instance.
    public class JigSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                }

                return _instance;
            }
        }

        public virtual void Awake()
        {
            if (_instance == null || _instance == this)
            {
                _instance = this as T;
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
