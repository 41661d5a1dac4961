/*
 * Row data for one type; Unused is derived and is true only when Count is zero.
 */
using Autodesk.Revit.DB;

namespace ZensaRen.Commands
{
    public class TypesBrowserRow
    {
        public string Name { get; set; }
        public ElementId Id;
        public string Family { get; set; }
        public int Count { get; set; }
        public bool Unused => Count == 0;
    }
}
