/*
 * Keeps a linear undo/redo history of records with a current index. Stash clones the current
 * record and AddDefaultRecord adds a fresh one; both first drop and Dispose any records after the
 * current one, so a new step cuts off the redo branch. Undo and Redo only move the index, and
 * subclasses supply new records through CreateNewRecord.
 */
using System.Collections.Generic;

namespace DordaTra
{
    public abstract class HistoryOperations<T> where T:class,IRecord
    {
        public int CurrentIndex => m_currentIdx;

        //模型历史记录
        protected T m_current => m_records[m_currentIdx];

        public int RecordCounts => m_records.Count;

        private int m_currentIdx = -1;

        private List<T> m_records = new List<T>();

        public void ClearUntilCurrentRecord()
        {
            if (m_records.Count > 0)
            {
                if (m_currentIdx < m_records.Count - 1)
                {
                    // With five records and index 2, the last two records are disposed and
                    // removed, leaving three.
                    while (m_records.Count > m_currentIdx + 1)
                    {
                        m_records[m_records.Count - 1].Dispose();
                        m_records.RemoveAt(m_records.Count - 1);
                    }
                }
            }
        }

        public T AddDefaultRecord()
        {
            //1. clear next records
            ClearUntilCurrentRecord();

            var newRecord = CreateNewRecord();

            m_records.Add(newRecord);
            m_currentIdx++;
            return m_current;
        }

        public T Stash()
        {
            //1. history is empty
            if (m_records.Count == 0)
            {
                // An empty history gets a fresh record instead of a clone, which becomes index 0.
                m_records.Add(CreateNewRecord());
                m_currentIdx = 0;

                return m_current;
            }

            //2. clear all keyframes after current record
            if (m_currentIdx > m_records.Count - 1 || m_currentIdx < 0)
            {
                throw new System.IndexOutOfRangeException("FigureHistory: current record index error!");
            }

            ClearUntilCurrentRecord();

            //3. copy from curret record

            var currentRecord = m_records[m_currentIdx];

            // The clone is appended after the current record, which is now last, and becomes
            // current; the earlier record stays reachable by Undo.
            var newRecord = currentRecord.Clone() as T;

            m_records.Add(newRecord);
            m_currentIdx++;

            return m_current;
        }

        public void ClearAllOtherRecords()
        {
            ClearUntilCurrentRecord();

            //Undo all
            while (m_records.Count > 1)
            {
                // Records before the current one are removed from the front, so it ends at index
                // 0.
                m_records.RemoveAt(0);
            }
            //Current is record 0, or none when history is empty
            m_currentIdx = m_records.Count - 1;
        }
        public bool CanUndo()
        {
            return m_currentIdx > 0;
        }
        public bool CanRedo()
        {
            return m_currentIdx < m_records.Count - 1;
        }

        public void Undo()
        {
            if (m_currentIdx <= 0)
                return;

            m_currentIdx--;
        }

        public void Redo()
        {
            if (m_currentIdx >= m_records.Count - 1)
                return;
            m_currentIdx++;
        }

        public abstract T CreateNewRecord();
    }
}
