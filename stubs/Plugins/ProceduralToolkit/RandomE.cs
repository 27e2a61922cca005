// Replacement for the ProceduralToolkit namespace, which the staff panel imports: its random helpers.
using System.Collections.Generic;

namespace ProceduralToolkit
{
    public static class RandomE
    {
        static readonly System.Random s_Random = new System.Random(0);

        public static T GetRandom<T>(this IList<T> list) => list[s_Random.Next(list.Count)];
    }
}
