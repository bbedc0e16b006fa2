// Replacement for the CSLA .NET framework: business rules, written from BakTracker's callers.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Csla.Core;
using Csla.Rules.CommonRules;

namespace Csla.Rules
{
    /// <summary>A rule of one property; Execute adds its error results to the context.</summary>
    public abstract class BusinessRule
    {
        private readonly List<IPropertyInfo> m_affectedProperties = new List<IPropertyInfo>();

        public IPropertyInfo PrimaryProperty { get; set; }

        /// <summary>Gets the properties whose rules are run again after this rule.</summary>
        protected internal List<IPropertyInfo> AffectedProperties { get { return m_affectedProperties; } }

        protected virtual void Execute(RuleContext context) { }

        internal void Run(RuleContext context)
        {
            Execute(context);
        }
    }

    public class RuleContext
    {
        private readonly List<BrokenRule> m_results = new List<BrokenRule>();

        internal RuleContext(object target)
        {
            Target = target;
        }

        public object Target { get; private set; }

        internal List<BrokenRule> Results { get { return m_results; } }

        public void AddErrorResult(IPropertyInfo property, string description)
        {
            m_results.Add(new BrokenRule(property.Name, description));
        }
    }

    public class BrokenRule
    {
        internal BrokenRule(string property, string description)
        {
            Property = property;
            Description = description;
        }

        public string Property { get; private set; }
        public string Description { get; private set; }

        public override string ToString()
        {
            return Description;
        }
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }
    }

    /// <summary>
    /// The rules of one object: the validation attributes of its registered properties, then the
    /// rules that it adds; the results of each rule replace those of its last run.
    /// </summary>
    public class BusinessRules
    {
        private readonly object m_target;
        private readonly List<BusinessRule> m_rules = new List<BusinessRule>();
        private readonly Dictionary<BusinessRule, List<BrokenRule>> m_results = new Dictionary<BusinessRule, List<BrokenRule>>();

        internal BusinessRules(object target, IEnumerable<IPropertyInfo> properties)
        {
            m_target = target;
            foreach (var property in properties)
            {
                var member = target.GetType().GetProperty(property.Name);
                if (member == null)
                    continue;
                foreach (ValidationAttribute attribute in member.GetCustomAttributes(typeof(ValidationAttribute), true))
                    AddRule(new DataAnnotation(property, attribute));
            }
        }

        internal List<BrokenRule> BrokenRules
        {
            get { return m_results.Values.SelectMany(r => r).ToList(); }
        }

        public void AddRule(BusinessRule rule)
        {
            m_rules.Add(rule);
        }

        /// <summary>Runs every rule.</summary>
        public void CheckRules()
        {
            foreach (var rule in m_rules)
                Run(rule);
        }

        /// <summary>Runs the rules of the property, then those of the properties that depend on it.</summary>
        internal void CheckRules(IPropertyInfo property)
        {
            var rules = RulesOf(property);
            foreach (var rule in rules)
                Run(rule);
            foreach (var affected in rules.SelectMany(r => r.AffectedProperties).Where(a => a.Name != property.Name).Distinct())
                foreach (var rule in RulesOf(affected))
                    Run(rule);
        }

        private List<BusinessRule> RulesOf(IPropertyInfo property)
        {
            return m_rules.Where(r => r.PrimaryProperty != null && r.PrimaryProperty.Name == property.Name).ToList();
        }

        private void Run(BusinessRule rule)
        {
            var context = new RuleContext(m_target);
            rule.Run(context);
            m_results[rule] = context.Results;
        }
    }
}

namespace Csla.Rules.CommonRules
{
    /// <summary>A change of the primary property re-runs the rules of the dependent properties.</summary>
    public class Dependency : BusinessRule
    {
        public Dependency(IPropertyInfo primaryProperty, params IPropertyInfo[] dependencyProperties)
        {
            PrimaryProperty = primaryProperty;
            AffectedProperties.AddRange(dependencyProperties);
        }
    }

    /// <summary>A System.ComponentModel.DataAnnotations attribute of a property, run as a rule.</summary>
    public class DataAnnotation : BusinessRule
    {
        public DataAnnotation(IPropertyInfo primaryProperty, ValidationAttribute attribute)
        {
            PrimaryProperty = primaryProperty;
            Attribute = attribute;
        }

        public ValidationAttribute Attribute { get; private set; }

        protected override void Execute(RuleContext context)
        {
            var value = context.Target.GetType().GetProperty(PrimaryProperty.Name).GetValue(context.Target, null);
            var validationContext = new ValidationContext(context.Target, null, null)
            {
                DisplayName = PrimaryProperty.FriendlyName,
                MemberName = PrimaryProperty.Name
            };
            var result = Attribute.GetValidationResult(value, validationContext);
            if (result != ValidationResult.Success)
                context.AddErrorResult(PrimaryProperty, result.ErrorMessage);
        }
    }
}
