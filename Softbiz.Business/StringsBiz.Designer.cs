namespace Softbiz.Business
{
    /// <summary>The friendly names of the common properties, read from StringsBiz.resx.</summary>
    public class StringsBiz
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal StringsBiz() { }

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new global::System.Resources.ResourceManager("Softbiz.Business.StringsBiz", typeof(StringsBiz).Assembly);
                return resourceMan;
            }
        }

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string Id { get { return ResourceManager.GetString("Id", Culture); } }
        public static string Name { get { return ResourceManager.GetString("Name", Culture); } }
        public static string InstanceName { get { return ResourceManager.GetString("InstanceName", Culture); } }
        public static string DatabaseName { get { return ResourceManager.GetString("DatabaseName", Culture); } }
        public static string IntegratedSecurity { get { return ResourceManager.GetString("IntegratedSecurity", Culture); } }
        public static string UserName { get { return ResourceManager.GetString("UserName", Culture); } }
        public static string Password { get { return ResourceManager.GetString("Password", Culture); } }
        public static string DestinationFolder { get { return ResourceManager.GetString("DestinationFolder", Culture); } }
    }
}
