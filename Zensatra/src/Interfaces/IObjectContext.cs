/*
 * Objects supply a context entry as a label and action pair, or several such pairs.
 */
using System;

namespace Zensatra.Interfaces
{
    public interface IObjectContext
    {
        public (string, Action) GetObjectContext();
    }

    public interface IObjectContextMulti
    {
        public (string label, Action action)[] GetObjectContext();
    }
}
