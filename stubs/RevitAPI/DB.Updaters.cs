// Stand-in for Autodesk Revit API (Autodesk.Revit.DB add-in ids, updaters, failures and Autodesk.Revit.DB.Events): the registry of updaters and their triggers, failure messages, and the document event arguments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ChangePriority
    {
        /// <summary>
        /// Only one priority exists in this stub, whereas Revit's ChangePriority has many more
        /// values.
        /// </summary>
        DoorsOpeningsWindows,
    }

    public enum FailureSeverity
    {
        None,
        Warning,
        Error,
    }

    public class AddInId
    {
        private readonly Guid m_guid;

        public AddInId(Guid val)
        {
            m_guid = val;
        }

        public Guid GetGUID()
        {
            return m_guid;
        }

        public override string ToString()
        {
            return m_guid.ToString();
        }
    }

    public class UpdaterId : IEquatable<UpdaterId>
    {
        public UpdaterId(AddInId addInId, Guid guid)
        {
            AddInId = addInId;
            Guid = guid;
        }

        internal AddInId AddInId { get; }
        internal Guid Guid { get; }

        public bool Equals(UpdaterId other)
        {
            return other != null && other.Guid == Guid && other.AddInId?.GetGUID() == AddInId?.GetGUID();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UpdaterId);
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }
    }

    public class ChangeType
    {
        private readonly string m_kind;

        private ChangeType(string kind)
        {
            m_kind = kind;
        }

        /// <summary>
        /// These are internal here. Add-ins in Revit get them from Element.GetChangeTypeAny and
        /// Element.GetChangeTypeElementDeletion, and Revit offers further change types such as
        /// element addition.
        /// </summary>
        internal static ChangeType Any { get; } = new ChangeType("any");
        internal static ChangeType ElementDeletion { get; } = new ChangeType("deletion");

        public override string ToString()
        {
            return m_kind;
        }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        private readonly Document m_document;
        private readonly ICollection<ElementId> m_deleted;

        public UpdaterData(Document document, ICollection<ElementId> deletedElementIds)
        {
            m_document = document;
            m_deleted = deletedElementIds ?? new List<ElementId>();
        }

        public Document GetDocument()
        {
            return m_document;
        }

        /// <summary>
        /// Only deleted ids are offered here. Revit's UpdaterData also reports the added and
        /// modified element ids.
        /// </summary>
        public ICollection<ElementId> GetDeletedElementIds()
        {
            return new List<ElementId>(m_deleted);
        }
    }

    // the updaters registered in this session and the triggers added for them
    public static class UpdaterRegistry
    {
        private static readonly List<IUpdater> s_updaters = new List<IUpdater>();
        private static readonly List<(UpdaterId, ElementFilter, ChangeType)> s_triggers = new List<(UpdaterId, ElementFilter, ChangeType)>();

        public static void RegisterUpdater(IUpdater updater)
        {
            if (s_updaters.Any(u => u.GetUpdaterId().Equals(updater.GetUpdaterId())))
            {
                throw new ArgumentException("An updater with this id is already registered.", nameof(updater));
            }
            s_updaters.Add(updater);
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            if (!s_updaters.Any(u => u.GetUpdaterId().Equals(id)))
            {
                throw new ArgumentException("The updater is not registered.", nameof(id));
            }
            s_triggers.Add((id, filter, change));
        }

        public static void UnregisterUpdater(UpdaterId id)
        {
            if (s_updaters.RemoveAll(u => u.GetUpdaterId().Equals(id)) == 0)
            {
                throw new ArgumentException("The updater is not registered.", nameof(id));
            }
            s_triggers.RemoveAll(t => t.Item1.Equals(id));
        }

        // at commit, in the order registered: each updater whose triggers match the transaction's changes so far (the
        // deletions, and any other change of an element that was there before) runs; what it changes joins the transaction
        internal static void ExecuteUpdaters(Document document, TransactionChanges changes)
        {
            // Updaters run here in registration order, and GetChangePriority is never asked. Revit
            // runs them in order of their change priority.
            foreach (IUpdater updater in s_updaters.ToList())
            {
                var triggers = s_triggers.Where(t => t.Item1.Equals(updater.GetUpdaterId())).ToList();
                List<Element> deleted = changes.Deleted.Except(changes.Added)
                    .Where(e => triggers.Any(t => t.Item3 == ChangeType.ElementDeletion && t.Item2.PassesElement(e))).ToList();
                bool modified = changes.Modified.Except(changes.Deleted)
                    .Any(e => triggers.Any(t => t.Item3 == ChangeType.Any && t.Item2.PassesElement(e)));
                if (deleted.Count > 0 || modified)
                {
                    updater.Execute(new UpdaterData(document, deleted.Select(e => e.Id).ToList()));
                }
            }
        }
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureDefinitionId m_id;
        private readonly FailureSeverity m_severity;
        private readonly string m_description;

        public FailureMessageAccessor(FailureDefinitionId id, FailureSeverity severity, string description)
        {
            m_id = id;
            m_severity = severity;
            m_description = description;
        }

        public FailureDefinitionId GetFailureDefinitionId()
        {
            return m_id;
        }

        public FailureSeverity GetSeverity()
        {
            return m_severity;
        }

        public string GetDescriptionText()
        {
            return m_description;
        }
    }

    // the failures of the transaction being committed; deleted warnings leave the list
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> m_messages;

        public FailuresAccessor(IEnumerable<FailureMessageAccessor> messages)
        {
            m_messages = messages.ToList();
        }

        public IList<FailureMessageAccessor> GetFailureMessages()
        {
            return new List<FailureMessageAccessor>(m_messages);
        }

        public void DeleteWarning(FailureMessageAccessor message)
        {
            if (message.GetSeverity() != FailureSeverity.Warning || !m_messages.Remove(message))
            {
                throw new ArgumentException("The message is not a warning of this transaction.", nameof(message));
            }
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs
    {
    }

    public class ApplicationInitializedEventArgs : RevitAPIEventArgs
    {
    }

    public class RevitAPIPostDocEventArgs : RevitAPIEventArgs
    {
        public RevitAPIPostDocEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentCreatedEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentCreatedEventArgs(Document document) : base(document)
        {
        }
    }

    public class DocumentOpenedEventArgs : RevitAPIPostDocEventArgs
    {
        public DocumentOpenedEventArgs(Document document) : base(document)
        {
        }
    }

    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document m_document;
        private readonly ICollection<ElementId> m_added;
        private readonly ICollection<ElementId> m_deleted;
        private readonly ICollection<ElementId> m_modified;

        public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> deleted, ICollection<ElementId> modified)
        {
            m_document = document;
            m_added = added ?? new List<ElementId>();
            m_deleted = deleted ?? new List<ElementId>();
            m_modified = modified ?? new List<ElementId>();
        }

        public Document GetDocument()
        {
            return m_document;
        }

        public ICollection<ElementId> GetAddedElementIds()
        {
            return new List<ElementId>(m_added);
        }

        public ICollection<ElementId> GetDeletedElementIds()
        {
            return new List<ElementId>(m_deleted);
        }

        public ICollection<ElementId> GetModifiedElementIds()
        {
            return new List<ElementId>(m_modified);
        }
    }

    public class FailuresProcessingEventArgs : RevitAPIEventArgs
    {
        private readonly FailuresAccessor m_accessor;

        public FailuresProcessingEventArgs(FailuresAccessor accessor)
        {
            m_accessor = accessor;
        }

        public FailuresAccessor GetFailuresAccessor()
        {
            return m_accessor;
        }
    }
}
