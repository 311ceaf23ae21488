// Stands in for MicroStation's Bentley.DgnPlatformNET (files, models, attachments, configuration, DGNLIBs
// and cell libraries). A plain in-memory host: a DGN "file" is a DgnFile object registered under its path
// by its public constructor; DgnFile.Create finds it again. Open, load and release only set flags (with a
// reference count, so releasing a handle to the session's own file keeps it open). Configuration variables
// are environment variables; MS_DGNLIBLIST and MS_CELLLIST hold ';'-separated paths of registered files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;

namespace Bentley.DgnPlatformNET
{
    public enum StatusInt
    {
        Success = 0,
        Error = 0x8000
    }

    public enum DgnFileOpenMode
    {
        ReadOnly,
        ReadWrite
    }

    public enum DgnSaveReason
    {
        SaveSettings,
        FileClose
    }

    public enum DgnModelStatus
    {
        Success = 0,
        DuplicateModelName,
        InvalidModelName,
        ReadOnly
    }

    public enum DgnModelType
    {
        Normal,
        Sheet,
        Drawing
    }

    public enum DgnModelRefType
    {
        Root,
        DisplaySetElem
    }

    public enum DgnLibSelector
    {
        All
    }

    [Flags]
    public enum CellLibraryOptions
    {
        Include3d = 1,
        Include2d = 2,
        IncludeShared = 4,
        IncludeAllLibraries = 8
    }

    public static class ConfigurationManager
    {
        public static string GetVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        internal static IEnumerable<DgnFile> ListedFiles(string variable)
        {
            string list = GetVariable(variable) ?? "";
            foreach (string path in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                DgnFile file = DgnFile.Find(path.Trim());
                if (file != null)
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>The item type and cell changes are applied at once here, so no dependents wait.</summary>
    public static class DependencyManager
    {
        /// <summary>
        /// The body is empty in this stub, so the call does nothing. In MicroStation, it runs the
        /// dependency processing that changed elements have queued since the last call.
        /// </summary>
        public static void ProcessAffected()
        {
        }
    }

    public class DgnDocument
    {
        private DgnDocument(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        public static DgnDocument CreateForLocalFile(string path)
        {
            return new DgnDocument(path);
        }
    }

    public class DgnFileOwner : IDisposable
    {
        internal DgnFileOwner(DgnFile file)
        {
            DgnFile = file;
        }

        public DgnFile DgnFile { get; private set; }

        /// <summary>Drops the handle; the file's reference is given back by DgnFile.Release.</summary>
        public void Dispose()
        {
            DgnFile = null;
        }
    }

    public partial class DgnFile
    {
        private static readonly Dictionary<string, DgnFile> registry = new Dictionary<string, DgnFile>(StringComparer.OrdinalIgnoreCase);

        private readonly string fileName;
        private readonly bool exists;
        // One entry per open reference, newest last: whether it was opened read-only.
        private readonly List<bool> openReferences = new List<bool>();
        private int nextModelId;
        private long nextElementId = 1;
        internal readonly List<DgnModel> models = new List<DgnModel>();
        internal readonly List<ItemTypeLibrary> itemTypeLibraries = new List<ItemTypeLibrary>();
        internal readonly DgnECInstance fileProperties;

        /// <summary>Registers a DGN file at path (replacing one registered there before).</summary>
        public DgnFile(string path) : this(path, true)
        {
            registry[Key(path)] = this;
        }

        private DgnFile(string path, bool exists)
        {
            fileName = path;
            this.exists = exists;
            fileProperties = DgnECInstance.CreateFileProperties(this);
        }

        public bool IsOpen => openReferences.Count > 0;
        public bool IsLoaded { get; private set; }
        public bool IsReadOnly => IsOpen && openReferences.Last();

        private static string Key(string path)
        {
            try
            {
                return Path.GetFullPath(path);
            }
            catch (Exception)
            {
                return path;
            }
        }

        internal static DgnFile Find(string path)
        {
            DgnFile file;
            return path != null && registry.TryGetValue(Key(path), out file) ? file : null;
        }

        /// <summary>Opens the registered file; an unregistered path gives a file that fails to load.</summary>
        public static DgnFileOwner Create(DgnDocument document, DgnFileOpenMode mode)
        {
            DgnFile file = Find(document.FileName) ?? new DgnFile(document.FileName, false);
            file.Open(mode == DgnFileOpenMode.ReadOnly);
            return new DgnFileOwner(file);
        }

        internal void Open(bool readOnly)
        {
            openReferences.Add(readOnly);
        }

        /// <summary>How the configured libraries hold a file: open read-only and loaded.</summary>
        internal void OpenByHost()
        {
            if (!IsOpen)
            {
                Open(true);
            }
            IsLoaded = true;
        }

        public string GetFileName()
        {
            return fileName;
        }

        public StatusInt LoadDgnFile(out StatusInt status)
        {
            status = exists && IsOpen ? StatusInt.Success : StatusInt.Error;
            IsLoaded = IsLoaded || status == StatusInt.Success;
            return status;
        }

        /// <summary>Gives back the newest reference; the last one closes and unloads the file.</summary>
        public void Release()
        {
            if (IsOpen)
            {
                openReferences.RemoveAt(openReferences.Count - 1);
            }
            if (!IsOpen)
            {
                IsLoaded = false;
                foreach (DgnModel model in models)
                {
                    model.loaded = false;
                }
            }
        }

        /// <summary>
        /// Nothing is written in this stub, and reason is ignored. It only reports Success for a
        /// loaded file whose newest reference is writable. MicroStation's ProcessChanges writes the
        /// file's pending changes to disk.
        /// </summary>
        public StatusInt ProcessChanges(DgnSaveReason reason)
        {
            return IsLoaded && !IsReadOnly ? StatusInt.Success : StatusInt.Error;
        }

        internal ElementId NewElementId()
        {
            return new ElementId(nextElementId++);
        }

        public DgnModel CreateNewModel(out DgnModelStatus error, string name, DgnModelType type, bool is3D, DgnModel seedModel)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                error = DgnModelStatus.InvalidModelName;
                return null;
            }
            if (FindModelIdByName(name) != DgnModel.InvalidModelId)
            {
                error = DgnModelStatus.DuplicateModelName;
                return null;
            }
            DgnModel model = new DgnModel(this, nextModelId++, name, type, is3D);
            if (seedModel != null)
            {
                model.info = seedModel.GetModelInfo();
            }
            models.Add(model);
            error = DgnModelStatus.Success;
            return model;
        }

        public IEnumerable<ModelIndex> GetModelIndexCollection()
        {
            return models.Select(m => new ModelIndex(m.ModelName, m.GetModelId(), m.ModelType)).ToList();
        }

        public int FindModelIdByName(string name)
        {
            DgnModel model = models.FirstOrDefault(m => string.Equals(m.ModelName, name, StringComparison.OrdinalIgnoreCase));
            return model == null ? DgnModel.InvalidModelId : model.GetModelId();
        }

        public DgnModel LoadRootModelById(out StatusInt status, int modelId)
        {
            return LoadRootModelById(out status, modelId, true, false, true);
        }

        /// <summary>
        /// fillCache is ignored in this stub, because a model's elements are always held in memory.
        /// In MicroStation, fillCache decides whether the model's elements are read into its cache.
        /// </summary>
        public DgnModel LoadRootModelById(out StatusInt status, int modelId, bool fillCache, bool loadRefs, bool includeUndisplayedRefs)
        {
            DgnModel model = IsLoaded ? models.FirstOrDefault(m => m.GetModelId() == modelId) : null;
            status = model == null ? StatusInt.Error : StatusInt.Success;
            if (model != null)
            {
                model.loaded = true;
                if (loadRefs)
                {
                    model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(false, false, includeUndisplayedRefs));
                }
            }
            return model;
        }

        public IEnumerable<DgnModel> GetLoadedModelsCollection()
        {
            return models.Where(m => m.loaded).ToList();
        }
    }

    public class ModelIndex
    {
        internal ModelIndex(string name, int id, DgnModelType modelType)
        {
            Name = name;
            Id = id;
            ModelType = modelType;
        }

        public string Name { get; }
        public int Id { get; }
        public DgnModelType ModelType { get; }
    }

    public class SheetDefinition
    {
        public string SheetName { get; set; } = "";

        internal SheetDefinition Copy()
        {
            return (SheetDefinition)MemberwiseClone();
        }
    }

    /// <summary>A copy of a model's settings; nothing reaches the model until SetModelInfo.</summary>
    public class ModelInfo
    {
        private SheetDefinition sheetDefinition = new SheetDefinition();

        public string Description { get; set; } = "";
        public double AnnotationScaleFactor { get; set; } = 1.0;

        public SheetDefinition GetSheetDefinition()
        {
            return sheetDefinition;
        }

        internal ModelInfo Copy()
        {
            ModelInfo copy = (ModelInfo)MemberwiseClone();
            copy.sheetDefinition = sheetDefinition.Copy();
            return copy;
        }
    }

    public class DgnModelRef
    {
        /// <summary>
        /// Every model reference reports Root in this stub. In MicroStation, the property gives the
        /// actual kind of each reference.
        /// </summary>
        public DgnModelRefType ModelRefType { get; } = DgnModelRefType.Root;
    }

    public partial class DgnModel
    {
        internal const int InvalidModelId = -2;

        private readonly DgnFile file;
        private readonly int id;
        internal ModelInfo info = new ModelInfo();
        internal bool loaded;
        internal readonly List<Element> elements = new List<Element>();
        private readonly List<DgnAttachment> attachments = new List<DgnAttachment>();

        internal DgnModel(DgnFile file, int id, string name, DgnModelType type, bool is3d)
        {
            this.file = file;
            this.id = id;
            ModelName = name;
            ModelType = type;
            Is3d = is3d;
        }

        public string ModelName { get; }
        public DgnModelType ModelType { get; }
        public bool Is3d { get; }

        public int GetModelId()
        {
            return id;
        }

        public DgnFile GetDgnFile()
        {
            return file;
        }

        public ModelInfo GetModelInfo()
        {
            return info.Copy();
        }

        public DgnModelStatus SetModelInfo(ModelInfo modelInfo)
        {
            if (file.IsReadOnly)
            {
                return DgnModelStatus.ReadOnly;
            }
            info = modelInfo.Copy();
            return DgnModelStatus.Success;
        }

        /// <summary>The model's top-level elements (cell children are reached through their cell).</summary>
        public IEnumerable<Element> GetElements()
        {
            return elements.ToList();
        }

        /// <summary>Attaches the model named modelName of the registered file fileSpecification
        /// (this model's own file when it is empty).</summary>
        public DgnAttachment CreateDgnAttachment(string fileSpecification, string modelName)
        {
            DgnAttachment attachment = new DgnAttachment(this, fileSpecification, modelName);
            attachments.Add(attachment);
            return attachment;
        }

        /// <summary>Resolves the attached models that were not found yet.</summary>
        public StatusInt ReadAndLoadDgnAttachments(DgnAttachmentLoadOptions options)
        {
            attachments.ForEach(a => a.Resolve());
            return attachments.All(a => a.GetDgnModel() != null) ? StatusInt.Success : StatusInt.Error;
        }

        public IEnumerable<DgnAttachment> GetDgnAttachments()
        {
            return attachments.ToList();
        }
    }

    public class DgnAttachmentLoadOptions
    {
        /// <summary>
        /// All three arguments are ignored in this stub, so ReadAndLoadDgnAttachments behaves the
        /// same whatever they are. In MicroStation, they choose whether caches, raster references
        /// and undisplayed references are loaded.
        /// </summary>
        public DgnAttachmentLoadOptions(bool loadCaches, bool loadRasterRefs, bool loadUndisplayedRefs)
        {
        }
    }

    public partial class DgnAttachment
    {
        private readonly DgnModel parent;
        private readonly string fileSpecification;
        private readonly string modelName;
        private DgnModel attachedModel;

        internal DgnAttachment(DgnModel parent, string fileSpecification, string modelName)
        {
            this.parent = parent;
            this.fileSpecification = fileSpecification;
            this.modelName = modelName;
            Resolve();
        }

        public double DisplayScale { get; set; } = 1.0;

        public DgnModel GetDgnModel()
        {
            return attachedModel;
        }

        internal void Resolve()
        {
            DgnFile file = string.IsNullOrEmpty(fileSpecification) ? parent.GetDgnFile() : DgnFile.Find(fileSpecification);
            attachedModel = attachedModel ?? file?.models.FirstOrDefault(m => string.Equals(m.ModelName, modelName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The DGNLIBs listed in MS_DGNLIBLIST, held open by the host.</summary>
    public class DgnLibIterator : IEnumerable<DgnFile>
    {
        public DgnLibIterator(DgnLibSelector selector)
        {
        }

        public IEnumerator<DgnFile> GetEnumerator()
        {
            foreach (DgnFile file in ConfigurationManager.ListedFiles("MS_DGNLIBLIST"))
            {
                file.OpenByHost();
                yield return file;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CellLibraryInfo
    {
        internal CellLibraryInfo(string name, DgnFile file)
        {
            Name = name;
            File = file;
        }

        public string Name { get; }
        public DgnFile File { get; }
    }

    /// <summary>One entry per model (cell) of the cell libraries listed in MS_CELLLIST; without
    /// IncludeAllLibraries only the first library, with 2D and 3D models as the options allow.</summary>
    public class CellLibraryCollection : IEnumerable<CellLibraryInfo>
    {
        private readonly CellLibraryOptions options;

        public CellLibraryCollection(CellLibraryOptions options)
        {
            this.options = options;
        }

        public IEnumerator<CellLibraryInfo> GetEnumerator()
        {
            IEnumerable<DgnFile> files = ConfigurationManager.ListedFiles("MS_CELLLIST");
            if ((options & CellLibraryOptions.IncludeAllLibraries) == 0)
            {
                files = files.Take(1);
            }
            foreach (DgnFile file in files)
            {
                file.OpenByHost();
                foreach (DgnModel model in file.models.ToList())
                {
                    CellLibraryOptions needed = model.Is3d ? CellLibraryOptions.Include3d : CellLibraryOptions.Include2d;
                    if ((options & needed) != 0)
                    {
                        yield return new CellLibraryInfo(model.ModelName, file);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
