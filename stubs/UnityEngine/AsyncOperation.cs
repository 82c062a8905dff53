// Stand-in for the Unity engine: AsyncOperation (isDone), the base of web and load operations.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        bool m_IsDone;
        Action<AsyncOperation> m_Completed;
        internal float m_Progress;

        public AsyncOperation() { }
        internal AsyncOperation(bool done) { if (done) { m_IsDone = true; m_Progress = 1f; } }

        public bool isDone => m_IsDone;

        /// Marks the operation finished (progress 1) and raises completed once.
        internal void MarkDone()
        {
            if (m_IsDone) return;
            m_IsDone = true;
            m_Progress = 1f;
            var c = m_Completed;
            m_Completed = null;
            try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
