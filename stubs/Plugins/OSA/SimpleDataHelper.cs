// OSA replacement: a list of models bound to an adapter; after changing the list, the adapter is told its new count.
using System.Collections.Generic;
using Com.TheFallenGames.OSA.Core;

namespace Com.TheFallenGames.OSA.DataHelpers
{
    public class SimpleDataHelper<T>
    {
        readonly IOSA _adapter;

        public SimpleDataHelper(IOSA adapter)
        {
            _adapter = adapter;
            List = new List<T>();
        }

        public List<T> List { get; }
        public int Count => List.Count;
        public T this[int index] => List[index];

        public void NotifyListChangedExternally(bool contentPanelEndEdgeStationary = false, bool keepVelocity = false) =>
            _adapter.ResetItems(List.Count, contentPanelEndEdgeStationary, keepVelocity);
    }
}
