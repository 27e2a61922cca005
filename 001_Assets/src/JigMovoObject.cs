using System;
using System.Collections.Generic;

// A jig model as Movo gets it: its sub-objects and what to do with it.
[Serializable]
public class JigMovoObject
{
    public string ModelUID;
    public bool ToDelete;
    public bool ToOptimize;
    public int NumberSubObjectsBefore;
    public int NumberSubObjectsAfter;
    public List<SubObject> SubObjects = new List<SubObject>();
}
