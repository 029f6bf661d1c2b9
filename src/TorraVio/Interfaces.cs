using System.Collections.Generic;

namespace TorraVio
{
    // A class that implements IKeyedBy<K> is a class that has one field which
    // 'distinguishes' one object from others, like a primary key in a database.
    public interface IKeyedBy<K>
    {
        /// <summary>
        /// The key distinguishes one object from others.
        /// </summary>
        K Key { get; }
    }

    /// <summary>
    /// Elements form a tree: each holds its children, and nodepath locates it within that tree.
    /// </summary>
    public interface IVisualElement
    {
        // Child visual elements
        List<IVisualElement> Children { get; set; }
        string nodepath { get; set; }
    }
}
