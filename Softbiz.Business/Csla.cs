using System;
using System.Linq.Expressions;
using Csla;
using Csla.Core;
using Csla.Rules;

namespace Softbiz.Business.Csla
{
    /// <summary>The editable business object of Softbiz applications.</summary>
    [Serializable]
    public abstract class CoreBusinessBase<T> : BusinessBase<T>
        where T : CoreBusinessBase<T>
    {
        /// <summary>Registers the property that the lambda names, under its member name.</summary>
        protected static PropertyInfo<P> RP<P>(Expression<Func<T, P>> property, string friendlyName = null)
        {
            return RegisterProperty(new PropertyInfo<P>(RuleContextExtensions.MemberName(property), friendlyName));
        }

        protected abstract string FriendlyNameSingular { get; }
        protected abstract string FriendlyNamePlural { get; }
    }

    /// <summary>The editable list of Softbiz applications.</summary>
    [Serializable]
    public abstract class CoreBusinessListBase<T, C> : BusinessListBase<T, C>
        where T : CoreBusinessListBase<T, C>
        where C : BusinessBase<C>
    {
    }

    /// <summary>A read-only business object with an id.</summary>
    [Serializable]
    public abstract class ReadOnlyBaseHasId<T> : ReadOnlyBase<T>, IHasId
        where T : ReadOnlyBaseHasId<T>
    {
        public Guid Id { get; protected set; }

        /// <summary>Registers the property that the lambda names, under its member name.</summary>
        protected static PropertyInfo<P> RP<P>(Expression<Func<T, P>> property, string friendlyName = null)
        {
            return RegisterProperty(new PropertyInfo<P>(RuleContextExtensions.MemberName(property), friendlyName));
        }

        protected abstract string FriendlyNameSingular { get; }
        protected abstract string FriendlyNamePlural { get; }
    }

    /// <summary>A read-only list of objects with an id.</summary>
    [Serializable]
    public abstract class ReadOnlyListBaseHasId<T, C> : ReadOnlyListBase<T, C>
        where T : ReadOnlyListBaseHasId<T, C>
        where C : IHasId
    {
    }

    public static class RuleContextExtensions
    {
        /// <summary>Adds the "&lt;friendly name&gt; is required" error on the property.</summary>
        public static void AddErrorResultRequiredRule(this RuleContext context, IPropertyInfo property)
        {
            context.AddErrorResult(property, string.Format("{0} is required.", property.FriendlyName));
        }

        internal static string MemberName(LambdaExpression property)
        {
            return ((MemberExpression)property.Body).Member.Name;
        }
    }
}
