using System;
using System.Collections.Generic;

// A model file sent to Movo, with each jig model made from it.
[Serializable]
public class JigModelURI
{
    public string ModelURI;
    public List<JigMovoObject> JigObjects = new List<JigMovoObject>();
}
