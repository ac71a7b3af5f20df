/*
 * Gets and sets a single Unity Color on an object.
 */
namespace Zensatra.Interfaces
{
    using UnityEngine;

    public interface IColor
    {
        void SetColor(Color color);
        Color GetColor();
    }
}
