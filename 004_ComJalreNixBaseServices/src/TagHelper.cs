using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.Services
{
    /// <summary>
    /// Keeps one TagItem per lower-cased display name, so "Foo" and "foo" cannot both be
    /// registered. The dictionary is rebuilt from the database on construction and by Refresh.
    /// </summary>
    public class TagHelper
    {
        /// <summary>
        /// Characters trimmed from the start of non-built-in names, which keeps a leading
        /// underscore free for built-in tags.
        /// </summary>
        readonly char[] forbidden = new[] { '_' };

        EntityContext _Ctx;
        ConcurrentDictionary<string, TagItem> _TagsByName;

        public TagHelper(EntityContext ctx)
        {
            _Ctx = ctx;
            _InitializeDict();
        }

        /// <summary>
        /// Normalizes a user-supplied name: for example " my tag,x " becomes "my_tag_x", and "__x
        /// y" becomes "x_y" unless isBuiltIn is set. The result may be empty, so callers check it
        /// before use.
        /// </summary>
        string _toValidTagName(string name, bool isBuiltIn= false)
        {
            var valid = name.Trim();
            // Space, comma and semicolon all become underscores, so names never contain a list
            // delimiter.
            valid = valid.Replace(' ', '_');
            valid = valid.Replace(',', '_');
            valid = valid.Replace(';', '_');  // future lists may use ; as delimiter
            if (!isBuiltIn)
            {
                valid = valid.TrimStart(forbidden); // may not start with a reserved for builtins
            }
            return valid;
        }

        /// <summary>
        /// Convert tag name to internal _TagsByName dictionary index
        /// </summary>
        /// <param name="tagname"></param>
        /// <returns></returns>
        string _toIndex(string tagname)
        {
            // The dictionary comparer already ignores case; lower-casing the key as well keeps
            // stored keys uniform however they were built.
            return tagname.ToLowerInvariant();
        }

        /// <summary>
        /// Remove a given tag from our tag dictionary
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>false mismatching, no errors if tag was not in dict</returns>
        bool _tryRemoveTag(TagItem tag)
        {

            TagItem removed;
            string name= _toIndex(tag.DisplayName);
            bool removedOK = _TagsByName.TryRemove(name, out removed);
            if (removedOK && removed != null)
            {
                // okay if we removed the exact same item?
                if (!tag.Equals(removed))
                {
                    Log.DALVIREN.DbgAssertFormat("TagItem mismatch trying to remove tag {0}: removed tag {1}.", tag.DbgStringDisplay(), removed.DbgStringDisplay());
                    return false;
                }
            }
            // removedOK true means we removed it. If not, we never added it, which is okay.
            return removedOK;
        }

        /// <summary>
        /// Add given tag to the dictionary
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>true if succeeded, false if failed or tag already in dictionary</returns>
        bool _tryAddTag(TagItem tag)
        {
            string name= _toIndex(tag.DisplayName);
            bool added = _TagsByName.TryAdd(name, tag);

            if (!added)
            {
                TagItem dup = null;
                if (_TagsByName.TryGetValue(name, out dup))
                {
                    Log.DALVIREN.ErrorFormat("FATAL: {0} is a duplicate of {1}",tag.DbgStringDisplay(), dup.DbgStringDisplay());
                }
                Log.DALVIREN.ErrorFormat("Failed to register {0} by name '{1}'", tag, name);
            }

            return added;
        }

        /// <summary>
        /// _InitializeDict from actual database, must call within master lock context
        /// 
        /// </summary>
        /// <returns>number of entries in dict</returns>
        int _InitializeDict()
        {
            ASRuntime rt = new ASRuntime();

            // CAUTION: we refrain from using ctx.getAllEntities here since the settings could reference the same instance across different app env

            _TagsByName = new ConcurrentDictionary<string, TagItem>(StringComparer.InvariantCultureIgnoreCase);

            // Ordering by ID means the oldest tag keeps a contested name, and later duplicates are
            // the ones renamed or deleted.
            var tagset = _Ctx.GetEntities<TagItem>(false).OrderBy(t => t.ID);
            int indicativeIndex = 0; // useful when there are dups or something to generate a new unique name, needn't be index of anything real
            foreach (var tag in tagset)
            {
                // Zombie tags and tags with ID 0 are skipped, but never deleted.
                if (tag.IsZombie() || (tag.ID == 0))
                {
                    Log.DALVIREN.DbgAssertFormat("Invalid tag: {0}", tag.ToStringD());
                    continue;
                }
                if (_tryAddTag(tag))
                {
                    indicativeIndex++; // this is an index number only if no duplicates occur
                }
                else
                {
                    // YIKES. My imagined scenario: We're allowing users to create arbitrary tags
                    //   and we're allowing owners of tags to change them too.
                    //   So there could be a situation where DDOS-1, the original well-known tag
                    //   gets renamed to, say, DDOS-2-do-not-use, and then another user makes
                    //   DDOS-1 just for themselves. When somebody starts the app their
                    //   new copy of DDOS-1 is going to be "second" and be disallowed. So, we could
                    //   still have access to a builtin tag, but it would have the name of the old one.
                    //   We still have access to it above, so were are going to have to make a unique name.
                    //   But that gets us out of complexities of somebody getting builtin tags errantly.
                    Log.DALVIREN.DbgAssertFormat("Tag duplicate: {0}", tag.ToStringD());
                    // Only persisted tags with a positive ID are renamed. Any other duplicate
                    // falls through and is deleted. Example: a second "build" seen when
                    // indicativeIndex is 3 becomes "build_3".
                    if (tag.ID > 0)
                    {
                        // makes some simple distinct name of the same type
                        tag.DisplayName = _toValidTagName((string.Format("{0}_{1}", tag.DisplayName, indicativeIndex)));

                        // and tries again to accept it
                        if(_tryAddTag(tag))
                        {
                            indicativeIndex++;
                            continue;
                        }
                    }
                    // failing that we kill it
                    Log.DALVIREN.DbgAssertFormat("Failed to add (renamed) {0} to _TagsByName - DELETING tag.", tag.ToStringD());
                    // Deletes a tag whose renamed form still collides, so each name maps to
                    // exactly one stored tag.
                    _Ctx.DeleteEntity(tag);
                }
            }
            Log.DALVIREN.InfoFormat("TagsByName list initialized with {0} tags ({1}).", indicativeIndex, rt.Elapsed);

            return indicativeIndex;
        }

        /// <summary>
        /// Creates and publishes a new entity. The only caller is the GetOrAdd value factory, which
        /// ConcurrentDictionary may invoke more than once under contention.
        /// </summary>
        static TagItem TagItemFactory(EntityContext ctx, string name)
        {
            var tagitem = ctx.CreatePrivateEntity<TagItem>();
            tagitem.DisplayName = name;
            tagitem.Publish();
            Log.DALVIREN.DebugFormat("Creating new tag item: {0} ", tagitem.DbgStringDisplay());
            return tagitem;
        }

        #region public
        /// <summary>
        /// Refresh runs a complete new initialization of the tag dictionary
        /// </summary>
        /// <returns></returns>
        public int Refresh()
        {
            string origin = MethodBase.GetCurrentMethod().Name;
            // Rebuilding under the tag lock keeps it from interleaving with delete or rename.
            using (LockerFactory.GetTagItemLocker(origin))
            {
                return _InitializeDict();
            }
        }

        /// <summary>
        /// Get the tag for the given tagname or null
        /// </summary>
        /// <param name="tagname"></param>
        /// <returns>Tag object or null</returns>
        public TagItem GetTagOrNull(string tagname)
        {
            TagItem tag;
            // Only trims and lower-cases the name, without the full normalization. "my tag"
            // therefore does not find "my_tag". A null name throws.
            string index = _toIndex(tagname.Trim());
            if (_TagsByName.TryGetValue(index, out tag))
            {
                return tag;
            }
            return null;
        }

        /// <summary>
        /// Given list of tagnames get all the tag obj which already exists
        /// </summary>
        /// <param name="tagnames"></param>
        /// <returns>list of tag objs matching tagnames, which may not considered complete ( Count==0 possible )</returns>
        public IEnumerable<TagItem> GetExistingTags(IEnumerable<string> tagnames)
        {
            List<TagItem> tags = new List<TagItem>();
            foreach (string name in tagnames)
            {
                TagItem tag = GetTagOrNull(name);
                if (tag != null)
                    tags.Add(tag);
            }
            return tags;
        }

        /// <summary>
        /// Given an IDLIST_ string of tagnames, get all the tag obj which already exist.
        /// </summary>
        /// <param name="LIST_tagNames"></param>
        /// <returns>all matching tags</returns>
        public IEnumerable<TagItem> GetExistingTags(string LIST_tagNames)
        {
            // The list is split by IDList.FromDisplayList; unknown names are silently dropped.
            string[] names = IDList.FromDisplayList(LIST_tagNames);
            return GetExistingTags(names);
        }

        /// <summary>
        /// Get existing or create new public tag item
        /// </summary>
        /// <param name="tagname"></param>
        /// <returns></returns>
        public TagItem GrantTagItem(string tagname)
        {
            TagItem tag = GetTagOrNull(tagname);
            if (tag != null)
            {
                return tag;
            }
            else
            {
                // The name is normalized only after the raw lookup misses. If normalization leaves
                // nothing, no tag is created and null is returned.
                var name = _toValidTagName(tagname);
                var index = _toIndex(name);
                if (!string.IsNullOrWhiteSpace(index))
                {
                    // GetOrAdd runs outside the tag lock, so two racing callers both get the one
                    // instance that was stored.
                    return _TagsByName.GetOrAdd(index, s => TagItemFactory(_Ctx, name));
                }
            }
            return null;
        }

        /// <summary>
        /// Get existing or create new public tag item for several tags
        /// </summary>
        /// <param name="tagnames"></param>
        /// <returns></returns>
        public IEnumerable<TagItem> GrantTagItems(IEnumerable<string> tagnames)
        {
            List<TagItem> tags = new List<TagItem>();
            foreach (string name in tagnames)
            {
                TagItem tag = GrantTagItem(name);
                if (tag != null)
                    tags.Add(tag);
            }
            return tags;
        }

        /// <summary>
        /// Get existing or create new public tag item for several tags
        /// </summary>
        /// <param name="LIST_tagNames"></param>
        /// <returns></returns>
        public IEnumerable<TagItem> GrantTagItems(string LIST_tagNames)
        {
            string[] names = IDList.FromDisplayList(LIST_tagNames);
            return GrantTagItems(names);
        }

        /// <summary>
        /// Remove a tag from the database, maintain dictionary consistency
        /// </summary>
        /// <param name="tag"></param>
        /// <returns>true if successful</returns>
        public bool DeleteTagItem(TagItem tag)
        {
            // IDs of zero or below mark built-in or unsaved tags, which are refused.
            if (tag.ID <= 0)
            {
                Log.DALVIREN.DbgAssertFormat("Don't delete built-in tag: {0}", tag.ToStringD());
                return false;
            }

            string origin = MethodBase.GetCurrentMethod().Name;
            using (LockerFactory.GetTagItemLocker(origin))
            {
                bool removedFromDictionary = _tryRemoveTag(tag);
                // if typical nothing goes wrong the tag object was in the dictionary and we removed it from DB successfully
                int optionsRemoved = _Ctx.DeleteEntity(tag);

                // things went wrong: we should have seen the object in the DB, so we anticipated it
                // appearing in the local dictionary. We ignore successes to just consider failures
                if (!removedFromDictionary || (optionsRemoved == 0))
                {
                    // If either step failed, the dictionary may no longer match the database, so
                    // it is rebuilt from the database.
                    _InitializeDict();
                }

                // Returns true if either the dictionary removal or the database delete succeeded.
                return removedFromDictionary || optionsRemoved > 0;
            }
        }

        /// <summary>
        /// Change tag name in dict using dict index lock and updating entity
        ///   remains true (no changes) if new name is already registered for same entity
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="newName"></param>
        /// <returns>true if successful</returns>
        public bool ChangeTagName(TagItem tag, string newName)
        {
            if (tag.ID <= 0)
            {
                Log.DALVIREN.DbgAssertFormat("Don't change name of built-in tag: {0}", tag.ToStringD());
                return false;
            }

            var name = _toValidTagName(newName);
            var index = _toIndex(name);
            // Returns false when normalization leaves an empty name, without touching the tag.
            if (string.IsNullOrWhiteSpace(index))
                return false;

            bool added = false;
            string origin = MethodBase.GetCurrentMethod().Name;
            using (LockerFactory.GetTagItemLocker(origin))
            {
                TagItem existing;
                if (_TagsByName.TryGetValue(index, out existing))
                {
                    // A name already held by another tag is refused. Renaming to the tag's own
                    // current name returns true and changes nothing.
                    return tag.Equals(existing);
                }

                // The removal result is ignored; a tag missing from the dictionary is simply added
                // under its new name.
                this._tryRemoveTag(tag);
                tag.DisplayName = name;
                // On failure the tag keeps its new DisplayName but is not in the dictionary.
                added = this._tryAddTag(tag);
            }
            return added;
        }
        #endregion
    } // class
}
