/*
 * Plain mutable record of a model's name, tags, category numbers and display name; both lists
 * start null.
 */
using System.Collections.Generic;

public class ModelInfo
{
    public string ModelName;
    public List<string> Tags;
    public List<int> Categories;

    public string DisplayName;

}
