/*
 * Moves the files of each department folder under an output root from its old folder to its new
 * one, as a step that can be undone. The constructor first checks every path and walks each source
 * tree, refusing links, paths outside the root and any name clash. Only after that does it create
 * the target folders, apply case-only renames on Windows, and move the files, recording each step.
 * Commit makes the move final and removes source directories left empty. If Commit was not called,
 * Dispose moves the files back and undoes the renames. Callers should therefore call Commit before
 * Dispose.
 */
namespace LANBEVIA.Core.Storage;
sealed class DepartmentFolderMove : IDisposable
{
    bool _committed;
    readonly List<(string Source,string Target)> _files = new();
    readonly List<string> _sourceDirectories = new();
    readonly List<(string Source,string Target)> _moved=new();
    readonly List<(string Source,string Target)> _caseMoves=new();
    readonly List<(string Source,string Target)> _movedCases=new();
    public DepartmentFolderMove(string root,IReadOnlyDictionary<string,string> folders)
    {
        // The trailing separator keeps a root such as C:\out from also matching C:\output2.
        var prefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var destinations=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var folder in folders)
        {
            foreach(var path in new[]{folder.Key,folder.Value})
                if(!Path.GetFullPath(path).StartsWith(prefix,StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The department folder must remain inside the output folder.");
            // Missing source folders are skipped only after their paths pass the containment
            // check.
            if(!Directory.Exists(folder.Key))continue;
            CheckDirectoryChain(folder.Key,root);
            CheckDirectoryChain(folder.Value,root);
            // A new name that differs only in case becomes a directory rename instead of file
            // moves; the same spelling needs no action.
            if(OperatingSystem.IsWindows()&&string.Equals(folder.Key,folder.Value,StringComparison.OrdinalIgnoreCase))
            {
                if(!string.Equals(folder.Key,folder.Value,StringComparison.Ordinal))
                    _caseMoves.Add((folder.Key,folder.Value));
                continue;
            }
            // An explicit stack walks the tree depth first, and every directory it visits is kept
            // for cleanup in Commit.
            var pending=new Stack<string>();
            pending.Push(folder.Key);
            while(pending.TryPop(out var directory))
            {
                if((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0)
                    throw new IOException("A linked folder cannot be renamed automatically.");
                _sourceDirectories.Add(directory);
                foreach(var child in Directory.EnumerateDirectories(directory))pending.Push(child);
                foreach(var file in Directory.EnumerateFiles(directory))
                {
                    var target=Path.Combine(folder.Value,Path.GetRelativePath(folder.Key,file));
                    CheckDirectoryChain(Path.GetDirectoryName(target)!,root);
                    // The set rejects two source files that map to one target, ignoring case, so
                    // no file is ever overwritten.
                    if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0||
                        !destinations.Add(target)||File.Exists(target)||Directory.Exists(target))
                        throw new IOException("A signed file with the same name already exists in the destination department. No files were overwritten.");
                    _files.Add((file,target));
                }
            }
            if(File.Exists(folder.Value))throw new IOException("The destination department is a file, not a folder.");
        }
        // Nothing on disk has changed before this point, so a validation error leaves everything
        // as it was.
        try
        {
            // Target folders are created even for skipped sources, and Dispose does not remove
            // them.
            foreach(var folder in folders)Directory.CreateDirectory(folder.Value);
            foreach(var item in _caseMoves)
            {
                RenameCase(item.Source,item.Target);
                _movedCases.Add(item);
            }
            foreach(var file in _files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file.Target)!);
                File.Move(file.Source,file.Target);
                // Each move is recorded right after it succeeds, so a rollback reverses exactly
                // the moves that were made.
                _moved.Add(file);
            }
        }
        catch{Dispose();throw;}
    }
    public void Commit()
    {
        _committed=true;
        // Longest paths come first, so child folders are deleted before their parents; any folder
        // that still holds entries is kept.
        foreach(var directory in _sourceDirectories.OrderByDescending(p=>p.Length))
            if(Directory.Exists(directory)&&!Directory.EnumerateFileSystemEntries(directory).Any())Directory.Delete(directory);
    }
    public void Dispose()
    {
        // Once Commit has run, Dispose does nothing, so disposing after Commit keeps the move.
        if(_committed)return;
        foreach(var file in _moved.AsEnumerable().Reverse())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Source)!);
            File.Move(file.Target,file.Source);
        }
        _moved.Clear();
        // Case renames are undone after the files, which reverses the order the constructor used.
        foreach(var item in _movedCases.AsEnumerable().Reverse())RenameCase(item.Target,item.Source);
        _movedCases.Clear();
    }
    // Windows treats case-only spellings as the same path, so rename through
    // an intermediate path to reach the exact configured spelling.
    static void RenameCase(string source,string target)
    {
        // The unique suffix avoids clashing with an existing name; if the second move fails, the
        // first is undone.
        var temporary=source+".rename-"+Guid.NewGuid().ToString("N");
        Directory.Move(source,temporary);
        try{Directory.Move(temporary,target);}catch{Directory.Move(temporary,source);throw;}
    }
    static void CheckDirectoryChain(string path,string root)
    {
        var full=Path.GetFullPath(path);
        // The walk climbs the ancestors and stops at the root, which is itself checked first;
        // parts that do not exist yet are ignored.
        for(var current=full;current!=null;current=Path.GetDirectoryName(current))
        {
            if(Directory.Exists(current)&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
                throw new IOException("A linked output folder cannot be renamed automatically.");
            if(string.Equals(current.TrimEnd(Path.DirectorySeparatorChar),Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))break;
        }
    }
}
