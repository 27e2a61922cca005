/*
 * Declares an empty class whose only content is its base, JigSingleton<AppActionManager>.
 */
using UnityEngine;

namespace QuanoRen
{
    public class ActionManager : JigSingleton<AppActionManager>
    {
    }
}
