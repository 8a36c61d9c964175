/*
 * Builds a MEF composition container and fills the imports of objects handed to it, composing each
 * object at most once while it stays recorded. CompositionContainerManager owns the container and
 * a list of already composed objects. That list is checked and extended under a lock before every
 * composition, and a failed composition removes the object from it again.
 * GlobalCompositionContainerManager keeps one process-wide manager, created on first use and
 * replaced by a new one after DisposeContainer.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Velrano.CommonUtilities.ComponentModel
{
    /// <summary>
    /// コンポーネントコンテナの管理クラス
    /// </summary>
    public  class CompositionContainerManager : IDisposable
    {
        const string TypeHasExport = "Cannot call SatisfyImports on an object of type '{0}' because it is marked one or more ExportAttributes.";

        /// <summary>
        /// コンポーネントコンテナ
        /// </summary>
        private readonly CompositionContainer container;

        private bool disposedValue = false;

        /// <summary>
        /// Holds the objects whose imports have been composed, and Purge runs before each lookup.
        /// It is locked on itself both when it is checked and when an entry is removed after a
        /// failure.
        /// </summary>
        private readonly WeakCollection importedList = new WeakCollection();

        public CompositionContainerManager()
        {
            // The default catalog searches the folder of the entry assembly, or the folder of this
            // assembly when there is no entry assembly.
            var catalog = new AggregateCatalog();

            var entry = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var directory = Path.GetDirectoryName(entry.Location);

            var directoryCatalog = new DirectoryCatalog(directory);
            // The entry assembly is added on its own only when the directory catalog has not
            // loaded its file already (an .exe entry), so its exports are never found twice.
            if (!directoryCatalog.LoadedFiles.Contains(entry.Location, StringComparer.OrdinalIgnoreCase))
                catalog.Catalogs.Add(new AssemblyCatalog(entry));
            catalog.Catalogs.Add(directoryCatalog);

            // The second argument makes the container thread-safe, since composition can be
            // started from several threads through the global manager.
            this.container = new CompositionContainer(catalog, true);
        }

        /// <summary>
        /// Uses the given catalog as is, without scanning any folder.
        /// </summary>
        public CompositionContainerManager(ComposablePartCatalog catalog)
        {
            this.container = new CompositionContainer(catalog, true);
        }

        /// <summary>
        /// コンポーネントのインポートを行います。
        /// </summary>
        /// <param name="attributedPart">コンポーネントに依存するオブジェクト</param>
        public void SatisfyImports(object attributedPart)
        {
            attributedPart = attributedPart ?? throw new ArgumentNullException(nameof(attributedPart));

            // The object is recorded before its imports are composed. A second call for it, even
            // one made while the first is still composing, therefore returns without composing
            // again.
            if (this.AreImportsAlreadySatisfied(attributedPart))
            {
                return;
            }

            // ComposablePartに変換されていない場合，？変換してインポート処理
            AttributedModelServices.AddPart(new CompositionBatch(), attributedPart);
            try
            {
                // SatisfyImportsOnce composes the imports without registering the object for
                // recomposition, so later catalog changes do not update it.
                AttributedModelServices.SatisfyImportsOnce(this.container, attributedPart);
            }
            catch
            {
                // A failed import is forgotten, so that a retry composes the object again.
                lock (this.importedList)
                {
                    this.importedList.Remove(attributedPart);
                }
                throw;
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this.disposedValue)
            {
                return;
            }

            // Managed cleanup runs only on the disposing path. An exception from disposing the
            // container is swallowed, so the list is still cleared and the object is still marked
            // disposed.
            if (disposing)
            {
                try
                {
                    this.container.Dispose();
                }
                catch
                {
                }
                this.importedList.Clear();
            }

            this.disposedValue = true;
        }

        #endregion

        /// <summary>
        /// Returns true when the object is already recorded. Otherwise it records the object and
        /// returns false, both in one locked step.
        /// </summary>
        private bool AreImportsAlreadySatisfied(object attributedPart)
        {
            lock (this.importedList)
            {
                this.importedList.Purge();
                if (this.importedList.Contains(attributedPart))
                {
                    return true;
                }
                this.importedList.Add(attributedPart);
            }

            return false;
        }
    }

    /// <summary>
    /// 共通で使用するコンポーネントコンテナを扱う静的クラス
    /// </summary>
    public static class GlobalCompositionContainerManager
    {
        static CompositionContainerManager globalContainerManager;

        static readonly object globalContainerLock = new object();

        /// <summary>
        /// コンポーネントのインポートを行います。
        /// </summary>
        /// <param name="attributedPart">コンポーネントに依存するオブジェクト</param>
        public static void SatisfyImports(object attributedPart)
        {
            GlobalContainerManager().SatisfyImports(attributedPart);
        }

        /// <summary>
        /// グローバルで扱うコンポーネントコンテナを破棄します
        /// </summary>
        public static void DisposeContainer()
        {
            globalContainerManager?.Dispose();
            // Setting the field to null makes the next SatisfyImports create a fresh manager with
            // a new container.
            globalContainerManager = null;
        }

        private static CompositionContainerManager GlobalContainerManager()
        {
            // One lock, so that callers on several threads at first use share one container.
            lock (globalContainerLock)
            {
                if (globalContainerManager == null)
                {
                    globalContainerManager = new CompositionContainerManager();
                }
                return globalContainerManager;
            }
        }
    }
}
