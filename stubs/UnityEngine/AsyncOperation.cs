// Stand-in for the Unity engine: AsyncOperation (isDone), the base of web and load operations.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;

        public AsyncOperation() { }
        internal AsyncOperation(bool done) { m_IsDone = done; }

        public bool isDone => m_IsDone;

        /// Marks the operation finished.
        internal void MarkDone() => m_IsDone = true;
    }
}
