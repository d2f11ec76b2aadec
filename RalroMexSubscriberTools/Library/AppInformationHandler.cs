using System.Reflection;
using System.Linq;

namespace RalroMex.SubscriberTools.Library
{
    public class AppInformationHandler
    {
        public string CompanyName { get; private set; }
        public string CopyrightInfo { get; private set; }
        public string AppVersionInfo { get; private set; }
        public string AppName { get; private set; }

        /// <summary>
        /// Set only by the constructor; every reader dereferences it, so a null assembly makes
        /// construction throw.
        /// </summary>
        private Assembly m_assembly;

        private readonly string m_defaultCompanyName = "RalroMex";
        private readonly string m_defaultCopyright = "Copyright © RalroMex";
        private readonly string m_defaultReleaseType = "D";

        public AppInformationHandler(Assembly assem)
        {
            m_assembly = assem;
            // The four readers are independent and may run in any order; each writes exactly one
            // property.
            PopulateVersionData();
        }

        private void PopulateVersionData()
        {
            ReadAssemblyVersionInfo();
            ReadCopyright();
            ReadAppName();
            ReadCompanyName();
        }

        private void ReadAssemblyVersionInfo()
        {
            System.Version appVersion = m_assembly.GetName().Version;
            // The configuration attribute supplies the release-type prefix; it falls back to "D"
            // when missing or empty.
            AssemblyConfigurationAttribute configurationAttribute = m_assembly.GetCustomAttributes(typeof(AssemblyConfigurationAttribute), false).Cast<AssemblyConfigurationAttribute>().FirstOrDefault();
            string releasetype = m_defaultReleaseType;

            // Only null or the empty string counts as missing; a whitespace-only configuration is
            // still used as the prefix.
            if (configurationAttribute != null && configurationAttribute.Configuration != "")
            {
                releasetype = configurationAttribute.Configuration;
            }

            // Example: version 1.2.3 with configuration "R" gives "R01.02.03". The revision number
            // is not shown.
            AppVersionInfo = string.Format("{0}{1:d2}.{2:d2}.{3:d2}", releasetype, appVersion.Major, appVersion.Minor, appVersion.Build);
        }

        private void ReadCopyright()
        {
            AssemblyCopyrightAttribute copyrightAttribute = m_assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false).Cast<AssemblyCopyrightAttribute>().FirstOrDefault();
            string copyright = m_defaultCopyright;

            if (copyrightAttribute != null && copyrightAttribute.Copyright != "")
            {
                copyright = copyrightAttribute.Copyright;
            }

            CopyrightInfo = copyright;
        }

        private void ReadAppName()
        {
            string appname = m_assembly.GetName().Name;
            // Falls back to the assembly's simple name when there is no title or it is empty.
            AssemblyTitleAttribute title = m_assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false).Cast<AssemblyTitleAttribute>().FirstOrDefault();

            if (title != null && title.Title != "")
            {
                appname = title.Title;
            }

            AppName = appname;
        }

        private void ReadCompanyName()
        {
            AssemblyCompanyAttribute companyAttribute = m_assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).Cast<AssemblyCompanyAttribute>().FirstOrDefault();
            string companyName = m_defaultCompanyName;

            // The nested checks give the same rule as the other readers: a missing attribute or an
            // empty company keeps the default.
            if (companyAttribute != null)
            {
                if (companyAttribute.Company != "")
                {
                    companyName = companyAttribute.Company;
                }
            }

            CompanyName = companyName;
        }
    }
}
