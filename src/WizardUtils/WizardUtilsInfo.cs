using System;
using System.Drawing;
using Grasshopper.Kernel;


namespace WizardUtils
{
    /// <summary>
    /// Assembly metadata that Grasshopper reads to describe this plugin library.
    /// </summary>
    public class WizardUtilsInfo : GH_AssemblyInfo
    {
        
        public override string Name
        {
            get
            {
                // This display name differs from the namespace this class is declared in.
                return "WizardEmbreeUtils";
            }
        }
        public override Bitmap Icon
        {
            get
            {
                //Return a 24x24 pixel bitmap to represent this GHA library.
                return null;
            }
        }
        public override string Description
        {
            get
            {
                //Return a short string describing the purpose of this GHA library.
                return "";
            }
        }
        public override Guid Id
        {
            get
            {
                // The plugin's identity, kept fixed so documents that use the library still find
                // it.
                return new Guid("29b6f2d7-6987-4660-af42-58baeef80cec");
            }
        }

        public override string AuthorName
        {
            get
            {
                //Return a string identifying you or your company.
                return "Alex Sample";
            }
        }
        public override string AuthorContact
        {
            get
            {
                //Return a string representing your preferred contact details.
                return "alex.sample@mail.example";
            }
        }
        public override string AssemblyVersion
        {
            get
            {
                // Taken from the compiled assembly, so it follows the build settings rather than
                // the fixed Version string below.
                return GetType().Assembly.GetName().Version.ToString();
            }
        }

        public override string Version
        {
            get
            {

               
                // Fixed text, independent of the assembly version reported above.
                return "1.0.0";
            }
        }
    }
}
