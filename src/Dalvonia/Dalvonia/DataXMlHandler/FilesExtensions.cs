/*
 * Groups a list of file extensions under one FilesExtensionsTypes value, with flags for thumbnail
 * generation and streaming. The static lookup returns the first group in a dictionary whose list
 * holds a given extension.
 */
using System;
using System.Collections.Generic;

namespace Dalvonia.DataXMlHandler
{
    class FilesExtensions
    {
        public FilesExtensionsTypes enumExtensiontype;
        public List<string> lstExtensions;
        public bool bGenerateThumbnail;
        public bool bIsStreamable;


        public FilesExtensions()
        {
            // NotSet marks a group whose kind has not been assigned yet; the extension list starts
            // empty, so every lookup against a new group returns false.
            this.enumExtensiontype = FilesExtensionsTypes.NotSet;
            this.lstExtensions = new List<string>();
        }

        public void vAddExtension(string sExtension)
        {
            lstExtensions.Add(sExtension);
        }

        public bool bIsExtensionIncluded(string sExtension)
        {
            return lstExtensions.Contains(sExtension);
        }

        /// <summary>
        /// Walks the dictionary values in enumeration order and returns the first group containing
        /// the exact string, compared with case-sensitive List.Contains, so ".JPG" does not match
        /// ".jpg"; returns null when no group matches or the dictionary is empty.
        /// </summary>
        public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> DicListToSearch)
        {
            foreach (FilesExtensions oFElement in DicListToSearch.Values)
            {
                if (oFElement.lstExtensions.Contains(sExtension))
                {
                    return oFElement;
                }
            }
            return null;
        }
    }
}
