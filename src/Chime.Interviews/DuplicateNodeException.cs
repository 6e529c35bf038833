using System;

namespace Chime.Interviews
{
    /// <summary>
    /// Thrown by Interview.AddNode when a node ID is already registered.
    /// </summary>
    public class DuplicateNodeException : Exception
    {
        public string NodeID { get; }

        public DuplicateNodeException(string nodeId) : base($"An interview node with key \"{nodeId}\" already exists")
        {
            NodeID = nodeId;
        }

    }
}
