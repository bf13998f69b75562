/*
 * Holds a Liveries dictionary from string keys to untyped values, empty by default.
 */
using System.Collections.Generic;

namespace LiveryLink.Importer.DcsLm;

public class Installs
{
    public Dictionary<string, object> Liveries { get; set; } = [];
}
