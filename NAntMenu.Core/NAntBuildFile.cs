using System;
using System.Xml;

namespace NAntMenu.Core
{
    public class NAntBuildFile
    {
        private string filePath;

        public string FilePath
        {
            get { return filePath; }
            // Setting the path reparses at once and can throw, and targets from earlier parses are
            // not cleared, so a second assignment appends duplicates.
            set
            {
                filePath = value;
                ParseNAntBuildFile();
            }
        }

        public NAntBuildFileTarget DefaultTarget { get; set; }

        public NAntBuildFileTargets Targets { get; set; }

        public NAntBuildFile()
        {
            Targets = new NAntBuildFileTargets();
        }

        public NAntBuildFile(string filePath)
            : this()
        {
            FilePath = filePath;
        }

        /// <summary>
        /// Parses the NAnt build file. throws exception if the build file is invalid.
        /// </summary>
        private void ParseNAntBuildFile()
        {
            var document = new XmlDocument();
            // Leaves no resolver, so external DTDs and entities are not fetched while loading the
            // script.
            document.XmlResolver = null;

            // load the XML build file.
            document.Load(FilePath);

            // is this a valid NAnt build file?
            // valid build file should have a root element called 'project'.
            if (document.DocumentElement == null || string.Compare(document.DocumentElement.Name, "project", StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new Exception(string.Format("\"{0}\" is not a valid NAnt build file.", FilePath));
            }

            // the default target
            const string DefaultAttribute = "default";

            // okay, this build file has a default target, parse it
            if (document.DocumentElement.HasAttribute(DefaultAttribute))
            {
                DefaultTarget = new NAntBuildFileTarget();

                DefaultTarget.Name = document.DocumentElement.GetAttribute(DefaultAttribute);

                DefaultTarget.Description = "Build the default target";
            }

            // select the targets
            var targets = document.SelectNodes("/project/target");

            // loop thru each target and pull the name
            foreach (XmlNode target in targets)
            {
                var targetObject = new NAntBuildFileTarget();

                var attributeName = target.Attributes["name"];

                // this shouldn't happen.
                if (attributeName == null)
                {
                    throw new Exception(string.Format("\"{0}\" is not a valid NAnt build file.", FilePath));
                }

                var name = attributeName.Value;

                targetObject.Name = name;

                var attributeDescription = target.Attributes["description"];

                if (attributeDescription == null)
                {
                    targetObject.Description = "Execute Target \"" + name + "\" on the file with NAnt";
                }
                else
                {
                    targetObject.Description = attributeDescription.Value;
                }

                Targets.Add(targetObject);
            }
        }
    }
}
