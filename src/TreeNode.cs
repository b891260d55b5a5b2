/*
 * Generic serializable tree in which each node holds a value and its own list of child nodes.
 * Children are appended in call order, and HasChild reports whether that list has any entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    [Serializable]
    public class TreeNode<T>
    {
        public T Value { get; set; }
        /// <summary>
        /// The private setter means the list is only assigned in the constructor, so Children is
        /// never null.
        /// </summary>
        public List<TreeNode<T>> Children { get; private set; }
        public bool HasChild { get { return Children.Any(); } }

        public TreeNode()
        {
            Children = new List<TreeNode<T>>();
        }

        /// <summary>
        /// Chains to the parameterless constructor so Children exists before Value is set.
        /// </summary>
        public TreeNode(T value) : this()
        {
            Value = value;
        }

        public void AddChild(TreeNode<T> treeNode)
        {
            Children.Add(treeNode);
        }

        /// <summary>
        /// The new child holds default(T) as its value.
        /// </summary>
        public void AddChild()
        {
            Children.Add(new TreeNode<T>());
        }

        public void AddChild(T value)
        {
            AddChild(new TreeNode<T>(value));
        }
    }
}
