// Stand-in for Revit's Selection: what the host selected; PickPoint reads "X Y" from the host's input.
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI.Selection;

public class Selection
{
    ICollection<ElementId> ids = new List<ElementId>();
    public ICollection<ElementId> GetElementIds() => ids;
    public void SetElementIds(ICollection<ElementId> i) => ids = i;

    public XYZ PickPoint(string prompt)
    {
        Console.WriteLine(prompt);
        var v = Console.ReadLine().Split(' ').Select(double.Parse).ToArray();
        return new(v[0], v[1], 0);
    }
}
