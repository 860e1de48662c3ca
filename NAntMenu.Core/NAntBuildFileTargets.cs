/*
 * Holds build targets as name and description pairs in a list that can be searched by target name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NAntMenu.Core
{
    public class NAntBuildFileTargets : List<NAntBuildFileTarget>
    {
        /// <summary>
        /// True when any target's Name equals targetName by ordinal, case-sensitive comparison; an
        /// empty list gives false.
        /// </summary>
        public bool Contains(string targetName)
        {
            return this.Any(x => x.Name == targetName);
        }
    }

    public class NAntBuildFileTarget : IEquatable<string>
    {
        public string Name { get; set; }

        public string Description { get; set; }

        #region IEquatable<string> Members

        public bool Equals(string other)
        {
            return Name == other;
        }

        #endregion
    }
}
