// Replacement for the CSLA .NET framework: the data portal and the list bases, written from
// BakTracker's callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Transactions;
using Csla.Core;

namespace Csla
{
    /// <summary>
    /// Makes each object through its non-public constructor and calls its DataPortal_ or Child_
    /// method that takes the criteria, marking it new or old, and child, as it goes.
    /// </summary>
    public static class DataPortal
    {
        public static T Create<T>()
        {
            var obj = New<T>();
            Invoke(obj, "DataPortal_Create", true);
            return obj;
        }

        public static T Fetch<T>()
        {
            return Fetched(New<T>(), "DataPortal_Fetch");
        }

        public static T Fetch<T>(object criteria)
        {
            return Fetched(New<T>(), "DataPortal_Fetch", criteria);
        }

        public static void Delete<T>(object criteria)
        {
            Invoke(New<T>(), "DataPortal_Delete", true, criteria);
        }

        public static T CreateChild<T>()
        {
            var obj = New<T>();
            Invoke(obj, "Child_Create", false);
            Mark(obj, t => t.MarkAsChild());
            return obj;
        }

        public static T FetchChild<T>(object criteria)
        {
            var obj = Fetched(New<T>(), "Child_Fetch", criteria);
            Mark(obj, t => t.MarkAsChild());
            return obj;
        }

        private static T New<T>()
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }

        private static T Fetched<T>(T obj, string methodName, params object[] criteria)
        {
            Invoke(obj, methodName, true, criteria);
            Mark(obj, t => t.MarkOld());
            return obj;
        }

        private static void Mark(object obj, Action<IDataPortalTarget> mark)
        {
            var target = obj as IDataPortalTarget;
            if (target != null)
                mark(target);
        }

        /// <summary>
        /// Calls the named instance method whose parameters take the arguments, inside a
        /// TransactionScope when it is marked [Transactional]; its own exception is rethrown as is.
        /// </summary>
        internal static void Invoke(object target, string methodName, bool required, params object[] args)
        {
            var method = target.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && Accepts(m.GetParameters(), args));
            if (method == null)
            {
                if (required)
                    throw new MissingMethodException(target.GetType().FullName, methodName);
                return;
            }

            var transactional = (TransactionalAttribute)Attribute.GetCustomAttribute(method, typeof(TransactionalAttribute));
            try
            {
                if (transactional == null)
                {
                    method.Invoke(target, args);
                    return;
                }
                using (var scope = new TransactionScope())
                {
                    method.Invoke(target, args);
                    scope.Complete();
                }
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        private static bool Accepts(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length)
                return false;
            for (int i = 0; i < args.Length; i++)
                if (args[i] != null && !parameters[i].ParameterType.IsInstanceOfType(args[i]))
                    return false;
            return true;
        }
    }

    /// <summary>
    /// An editable list of child objects: a removed old child is kept until the list is saved,
    /// when Child_Update deletes, inserts and updates the children.
    /// </summary>
    [Serializable]
    public abstract class BusinessListBase<T, C> : BindingList<C>
        where T : BusinessListBase<T, C>
        where C : BusinessBase<C>
    {
        private readonly List<C> m_deletedList = new List<C>();

        protected override void RemoveItem(int index)
        {
            var child = this[index];
            base.RemoveItem(index);
            if (child.IsNew)
                return;
            child.Delete();
            m_deletedList.Add(child);
        }

        public T Save()
        {
            return SaveAsync(null, true).Result;
        }

        protected virtual Task<T> SaveAsync(object userState, bool isSync)
        {
            DataPortal.Invoke(this, "DataPortal_Update", true);
            return Task.FromResult((T)this);
        }

        protected virtual void DataPortal_Update()
        {
            throw new NotSupportedException("DataPortal_Update");
        }

        /// <summary>
        /// Calls Child_DeleteSelf of each removed old child, Child_Insert of each new child and
        /// Child_Update of each dirty old child with the parameters, then marks them old.
        /// </summary>
        protected void Child_Update(params object[] parameters)
        {
            foreach (var child in m_deletedList)
                DataPortal.Invoke(child, "Child_DeleteSelf", true, parameters);
            m_deletedList.Clear();
            foreach (IDataPortalTarget child in this)
            {
                if (child.IsNew)
                    DataPortal.Invoke(child, "Child_Insert", true, parameters);
                else if (child.IsDirty)
                    DataPortal.Invoke(child, "Child_Update", true, parameters);
                child.MarkOld();
            }
        }
    }

    /// <summary>A list that refuses changes while IsReadOnly is set.</summary>
    [Serializable]
    public abstract class ReadOnlyListBase<T, C> : BindingList<C>
        where T : ReadOnlyListBase<T, C>
    {
        protected ReadOnlyListBase()
        {
            IsReadOnly = true;
        }

        public bool IsReadOnly { get; protected set; }

        protected override void InsertItem(int index, C item)
        {
            CheckReadOnly();
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, C item)
        {
            CheckReadOnly();
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            CheckReadOnly();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            CheckReadOnly();
            base.ClearItems();
        }

        private void CheckReadOnly()
        {
            if (IsReadOnly)
                throw new NotSupportedException("The list is read only.");
        }
    }
}
