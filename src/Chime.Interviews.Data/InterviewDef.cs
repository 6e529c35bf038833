using System.Collections.Generic;
using System.Linq;
using Chime.Interviews.Runtime;

namespace Chime.Interviews.Data
{
    public class InterviewDef
    {
        public int? DbInterviewId { get; set; }
        public string Description { get; set; }
        public List<InterviewNodeDef> Nodes { get; set; } = new List<InterviewNodeDef>();
        public string RootNodeId{ get; set; }
        public int TimeoutSeconds { get; set; }
        public InterviewTimeoutAction TimeoutAction { get; set; }

        /// <summary>
        /// Puts the root first, then nodes reachable through GotoDialog choices in breadth-first
        /// order, then unreachable nodes in their original order. Throws if the root or any goto
        /// target id has no matching node.
        /// </summary>
        public void SortNodesBreadthFirst()
        {
            List<InterviewNodeDef> sortedNodes = new List<InterviewNodeDef>();

            HashSet<string> sortedNodeIds = new HashSet<string>(){RootNodeId};
            Queue<string> queue = new Queue<string>();

            var root = Nodes.First(n => n.ID == RootNodeId);
            sortedNodes.Add(root);
            foreach (InterviewChoiceDef c in root.Choices.Where(c => c.Type == InterviewChoiceType.GotoDialog))
            {
                queue.Enqueue(c.Argument);
            }

            while (queue.Count > 0)
            {
                var nodeId = queue.Dequeue();
                // A node can be queued twice before it is visited; this check skips the repeat.
                if (!sortedNodeIds.Add(nodeId)) continue;
                var node = Nodes.First(n => n.ID == nodeId);
                sortedNodes.Add(node);

                foreach (InterviewChoiceDef c in node.Choices.Where(c => c.Type == InterviewChoiceType.GotoDialog))
                {
                    if (!sortedNodeIds.Contains(c.Argument))
                    {
                        queue.Enqueue(c.Argument);
                    }
                }
            }

            foreach (InterviewNodeDef node in Nodes)
            {
                if (!sortedNodeIds.Contains(node.ID))
                {
                    sortedNodes.Add(node);
                }
            }

            Nodes = sortedNodes;
        }
    }
}
