/*
 * Keeps the shared-folder list in memory behind one lock and mirrors it to a JSON file in the data
 * directory. The constructor fixes the file path, creates the directory and loads any saved
 * entries. Add, Remove and SetPerm change the list under the lock and then call Save while still
 * holding it, so file writes never overlap. List returns a new list, but it and Find hand out the
 * same item objects the store keeps.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Ls {

    // Persistent list of shared folders (slots).
    // Saved to data/shares.json.
    public class ShareStore {

        string file_;
        object sync_ = new object();
        List<ShareItem> list_ = new List<ShareItem>();

        public ShareStore(string dataDir) {
            // A null or empty dataDir falls back to a relative "data" folder, resolved against the
            // process's current directory.
            string d = string.IsNullOrEmpty(dataDir) ? "data" : dataDir;
            file_ = Path.Combine(d, "shares.json");
            // Errors here are ignored; if the folder is missing later, Save's own catch absorbs
            // the failed write.
            try { Directory.CreateDirectory(d); } catch {}
            Load();
        }

        public List<ShareItem> List() {
            lock (sync_) {
                // The copy lets callers enumerate without holding the lock while other threads add
                // or remove entries.
                return new List<ShareItem>(list_);
            }
        }

        public ShareItem Find(string id) {
            lock (sync_) {
                for (int i = 0; i < list_.Count; i++) {
                    // Ids are compared ordinally and the first match wins.
                    if (list_[i].Id == id) return list_[i];
                }
            }
            return null;
        }

        // Adds a new share. Returns null if path doesn't exist or
        // a slot with the same path is already present.
        public ShareItem Add(string path, int perm, string ownerId, string ownerName) {
            try {
                DirectoryInfo d = new DirectoryInfo(path);
                // A missing folder returns null here; an invalid path throws and also ends as null
                // through the outer catch.
                if (!d.Exists) return null;

                ShareItem s = new ShareItem();
                s.Id = Crypto.Id().Substring(0, 12);
                // When the folder name is empty, the path as given becomes the display name.
                s.Name = d.Name.Length > 0 ? d.Name : path;
                s.Path = d.FullName;
                s.Perm = perm;
                s.Ts = Crypto.Now();
                s.OwnerId = ownerId;
                s.OwnerName = ownerName;

                lock (sync_) {
                    for (int i = 0; i < list_.Count; i++) {
                        // Full paths are compared ignoring case, so "C:\Docs" and "c:\docs" count
                        // as one share.
                        if (string.Equals(list_[i].Path, s.Path, StringComparison.OrdinalIgnoreCase)) {
                            return null;
                        }
                    }
                    list_.Add(s);
                    Save();
                }
                return s;
            } catch {
                return null;
            }
        }

        public bool Remove(string id) {
            lock (sync_) {
                for (int i = 0; i < list_.Count; i++) {
                    if (list_[i].Id == id) {
                        list_.RemoveAt(i);
                        Save();
                        return true;
                    }
                }
            }
            return false;
        }

        public bool SetPerm(string id, int perm) {
            // Values such as -1 or 3 return false before any lookup or write.
            if (perm < 0 || perm > 2) return false;
            lock (sync_) {
                for (int i = 0; i < list_.Count; i++) {
                    if (list_[i].Id == id) {
                        list_[i].Perm = perm;
                        Save();
                        return true;
                    }
                }
            }
            return false;
        }

        void Save() {
            try {
                List<object> arr = Json.Arr();
                for (int i = 0; i < list_.Count; i++) arr.Add(list_[i].ToDisk());
                string text = Json.Stringify(arr);
                // The whole list is rewritten on every change; a failed write leaves memory and
                // disk out of step without any error.
                File.WriteAllText(file_, text, System.Text.Encoding.UTF8);
            } catch {}
        }

        void Load() {
            try {
                if (!File.Exists(file_)) return;
                string raw = File.ReadAllText(file_, System.Text.Encoding.UTF8);
                // The saved text is a bare array, so it is wrapped as {"a":[...]} to parse it as
                // an object and then pulled back out by key.
                Dictionary<string, object> wrap = Json.Parse("{\"a\":" + raw + "}");
                List<object> arr = Json.A(Json.Get(wrap, "a"));
                if (arr == null) return;
                lock (sync_) {
                    for (int i = 0; i < arr.Count; i++) {
                        Dictionary<string, object> o = Json.O(arr[i]);
                        if (o == null) continue;
                        ShareItem s = ShareItem.FromDisk(o);
                        // Entries with an empty id are dropped, so they cannot be found or
                        // removed.
                        if (s.Id.Length == 0) continue;
                        list_.Add(s);
                    }
                }
            } catch {}
        }
    }
}
