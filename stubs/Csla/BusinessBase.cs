// Replacement for the CSLA .NET framework (not served by any registry here): only the members that
// BakTracker and Softbiz.Business call, written from those callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Csla.Core;
using Csla.Rules;

namespace Csla.Core
{
    /// <summary>A registered property of a business object.</summary>
    public interface IPropertyInfo
    {
        string Name { get; }
        string FriendlyName { get; }
    }

    /// <summary>The state changes that the data portal makes on the objects it creates or saves.</summary>
    internal interface IDataPortalTarget
    {
        bool IsNew { get; }
        bool IsDirty { get; }
        void MarkNew();
        void MarkOld();
        void MarkAsChild();
    }
}

namespace Csla
{
    public class PropertyInfo<T> : IPropertyInfo
    {
        public PropertyInfo(string name, string friendlyName = null)
        {
            Name = name;
            FriendlyName = friendlyName ?? name;
        }

        public string Name { get; private set; }
        public string FriendlyName { get; private set; }
    }

    /// <summary>Marks a field that the undo machinery leaves alone; kept for the callers only.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NotUndoableAttribute : Attribute { }

    public enum TransactionalTypes
    {
        TransactionScope
    }

    /// <summary>A data portal method so marked runs inside a System.Transactions TransactionScope.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TransactionalAttribute : Attribute
    {
        public TransactionalAttribute(TransactionalTypes transactionType)
        {
            TransactionType = transactionType;
        }

        public TransactionalTypes TransactionType { get; private set; }
    }

    /// <summary>
    /// An editable business object: tracks new, dirty and deleted state, runs its rules when a
    /// property changes and saves itself through its data portal methods.
    /// </summary>
    [Serializable]
    public abstract class BusinessBase<T> : INotifyPropertyChanged, IDataPortalTarget
        where T : BusinessBase<T>
    {
        #region Fields
        private static readonly List<IPropertyInfo> s_properties = new List<IPropertyInfo>();
        private readonly BusinessRules m_businessRules;
        #endregion

        protected BusinessBase()
        {
            IsNew = true;
            // The derived type registers its properties in its static fields, which must stand
            // before the attribute rules are read from them.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(GetType().TypeHandle);
            m_businessRules = new BusinessRules(this, s_properties);
            AddBusinessRules();
        }

        #region Properties
        public bool IsNew { get; private set; }
        public bool IsDirty { get; private set; }
        public bool IsDeleted { get; private set; }
        public bool IsChild { get; private set; }
        public bool IsValid { get { return m_businessRules.BrokenRules.Count == 0; } }

        /// <summary>Gets the rules that are broken now, each with its property and text.</summary>
        public IList<BrokenRule> BrokenRulesCollection { get { return m_businessRules.BrokenRules.AsReadOnly(); } }

        protected BusinessRules BusinessRules { get { return m_businessRules; } }
        #endregion

        #region Property management
        protected static PropertyInfo<P> RegisterProperty<P>(PropertyInfo<P> info)
        {
            s_properties.Add(info);
            return info;
        }

        protected P GetProperty<P>(PropertyInfo<P> property, P field)
        {
            return field;
        }

        /// <summary>Stores a changed value, marks the object dirty, runs the rules and tells the binding.</summary>
        protected void SetProperty<P>(PropertyInfo<P> property, ref P field, P newValue)
        {
            if (EqualityComparer<P>.Default.Equals(field, newValue))
                return;
            field = newValue;
            IsDirty = true;
            m_businessRules.CheckRules(property);
            OnPropertyChanged(property);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(IPropertyInfo property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property.Name));
        }
        #endregion

        #region Data portal
        protected virtual void AddBusinessRules() { }

        protected virtual void DataPortal_Create() { }

        protected virtual void DataPortal_Insert() { throw new NotSupportedException("DataPortal_Insert"); }

        protected virtual void DataPortal_Update() { throw new NotSupportedException("DataPortal_Update"); }

        protected virtual void DataPortal_DeleteSelf() { throw new NotSupportedException("DataPortal_DeleteSelf"); }

        /// <summary>Marks the object for deletion on the next Save.</summary>
        public void Delete()
        {
            IsDeleted = true;
            IsDirty = true;
        }

        /// <summary>
        /// Deletes, inserts or updates the object through its data portal methods, then returns it
        /// marked old and clean; an invalid object is refused.
        /// </summary>
        public virtual T Save()
        {
            if (IsChild)
                throw new NotSupportedException("A child object is saved through its parent.");
            if (IsDeleted)
            {
                if (!IsNew)
                    DataPortal.Invoke(this, "DataPortal_DeleteSelf", true);
                ((IDataPortalTarget)this).MarkNew();
                return (T)this;
            }
            if (!IsValid)
                throw new ValidationException("Object is not valid and can not be saved: " + string.Join(" ", m_businessRules.BrokenRules));
            DataPortal.Invoke(this, IsNew ? "DataPortal_Insert" : "DataPortal_Update", true);
            ((IDataPortalTarget)this).MarkOld();
            return (T)this;
        }

        void IDataPortalTarget.MarkNew()
        {
            IsNew = true;
            IsDirty = true;
            IsDeleted = false;
        }

        void IDataPortalTarget.MarkOld()
        {
            IsNew = false;
            IsDirty = false;
        }

        void IDataPortalTarget.MarkAsChild()
        {
            IsChild = true;
        }
        #endregion
    }

    /// <summary>A read-only business object.</summary>
    [Serializable]
    public abstract class ReadOnlyBase<T> : INotifyPropertyChanged
        where T : ReadOnlyBase<T>
    {
        protected static PropertyInfo<P> RegisterProperty<P>(PropertyInfo<P> info)
        {
            return info;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(IPropertyInfo property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property.Name));
        }
    }
}
