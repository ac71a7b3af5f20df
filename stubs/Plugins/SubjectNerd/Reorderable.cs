// Stand-in for SubjectNerd.Utilities' Reorderable inspector attribute, written from this program's
// calls only. It only marks a list for an editor, which does not exist here.
using System;

namespace SubjectNerd.Utilities
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ReorderableAttribute : Attribute { }
}
