using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    [Serializable]
    public class TreeNode<RecordTag>
    {
        public RecordTag Value { get; set; }
        public List<TreeNode<RecordTag>> Children { get; private set; }
        public bool HasChild { get { return Children.Any(); } }

        public TreeNode()
        {
            Children = new List<TreeNode<RecordTag>>();
        }

        public TreeNode(RecordTag value) : this()
        {
            Value = value;
        }

        public void AddChild(TreeNode<RecordTag> treeNode)
        {
            Children.Add(treeNode);
        }

        public void AddChild()
        {
            Children.Add(new TreeNode<RecordTag>());
        }

        public void AddChild(RecordTag value)
        {
            var treeNode = new TreeNode<RecordTag>(value);
            AddChild(treeNode);
        }
    }
}
