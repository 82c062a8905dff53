// Stand-in for the Unity engine: AsyncOperation (isDone, progress, completed), the base of web and load operations.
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
        public float progress => m_IsDone ? 1f : m_Progress;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add { if (m_IsDone) { try { value?.Invoke(this); } catch (Exception e) { Debug.LogException(e); } } else m_Completed += value; }
            remove { m_Completed -= value; }
        }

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

    public sealed class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        internal ResourceRequest(Object asset) : base(true) { m_Asset = asset; }
        public Object asset => m_Asset;
    }
}
