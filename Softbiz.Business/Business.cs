using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Microsoft.Win32;

namespace Softbiz.Business
{
    /// <summary>An object identified by a Guid.</summary>
    public interface IHasId
    {
        Guid Id { get; }
    }

    /// <summary>One choice of a list: the value and the text shown for it.</summary>
    public class DisplayValueItem
    {
        public DisplayValueItem(object value, string display)
        {
            Value = value;
            Display = display;
        }

        public object Value { get; private set; }
        public string Display { get; private set; }

        public override string ToString()
        {
            return Display;
        }
    }

    /// <summary>The choices of a UI's list.</summary>
    public class DisplayValueItems : List<DisplayValueItem>
    {
        /// <summary>Gets one item for each value of the enum, in the order of its values.</summary>
        public static DisplayValueItems GetList<TEnum>(Func<TEnum, string> getDisplay)
        {
            var items = new DisplayValueItems();
            foreach (TEnum value in Enum.GetValues(typeof(TEnum)))
                items.Add(new DisplayValueItem(value, getDisplay(value)));
            return items;
        }
    }

    /// <summary>Sorts by several values: the first that differs decides.</summary>
    public class MultiValueSortItem : IComparable
    {
        private readonly object[] m_values;

        public MultiValueSortItem(params object[] values)
        {
            m_values = values;
        }

        public int CompareTo(object obj)
        {
            var other = obj as MultiValueSortItem;
            if (other == null)
                return 1;
            for (int i = 0; i < Math.Min(m_values.Length, other.m_values.Length); i++)
            {
                int result = Comparer<object>.Default.Compare(m_values[i], other.m_values[i]);
                if (result != 0)
                    return result;
            }
            return m_values.Length.CompareTo(other.m_values.Length);
        }
    }

    public static class DatabaseHelper
    {
        const string REGISTRY_INSTANCE_NAMES = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        /// <summary>A SqlClient connection string for server\instance, or the server alone when the instance is empty.</summary>
        public static string FormatConnectionString(string server, string instanceName, string databaseName,
            bool integratedSecurity, string userName, string password)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = string.IsNullOrEmpty(instanceName) ? server : server + @"\" + instanceName;
            builder.InitialCatalog = databaseName;
            builder.IntegratedSecurity = integratedSecurity;
            if (!integratedSecurity)
            {
                builder.UserID = userName;
                builder.Password = password;
            }
            return builder.ConnectionString;
        }

        /// <summary>Gets the names of the local SQL Server instances, or null when they can't be read.</summary>
        public static string[] TryGetLocalInstanceNames()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(REGISTRY_INSTANCE_NAMES))
                    return key == null ? null : key.GetValueNames();
            }
            catch (Exception ex)
            {
                ex.Dump();
                return null;
            }
        }
    }
}

namespace System
{
    public static class DumpExtensions
    {
        /// <summary>Writes the exception out to standard error.</summary>
        public static void Dump(this Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
    }

    public static class AssemblyExtensions
    {
        /// <summary>Gets whether the process is 64-bit.</summary>
        public static bool IsX64
        {
            get { return Environment.Is64BitProcess; }
        }
    }
}
