/*
 * Stores a workspace as a zip archive holding one entry, workspace.json, which is a JSON envelope
 * wrapping the base64 of the serialized workspace and the SHA-256 hex of those payload bytes.
 * Reading goes from ReadRaw's size-capped file read into ReadBytes, which checks the zip layout,
 * the expanded size, duplicate JSON keys in both layers, the format number and the hash, then runs
 * Workspace.Validate. Save takes an exclusive lock file, checks that the target still hashes to
 * the caller's expected token, writes a temp file, and then swaps it into place.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MasterNote.Core;
public enum SaveResult{Unchanged,Waiting,Saved,Failed,PermissionDenied}
/// <summary>
/// Sha256 is uppercase hex from Convert.ToHexString, so a stored token in another case fails the
/// comparison in ReadBytes.
/// </summary>
record Envelope(int Format,string Payload,string Sha256);
static class Storage{
  /// <summary>
  /// Limit caps the payload, while the file and the expanded envelope may reach twice that; an 8
  /// MiB payload grows to about 10.7 MiB as base64, which stays under 16 MiB.
  /// </summary>
  const int Limit=8*1024*1024;
  internal static string BytesToken(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
  internal static string FileToken(string path)
  {
    return BytesToken(File.ReadAllBytes(path));
  }

  internal static byte[] ReadRaw(string path)
  {
    using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);
    // The up-front length check rejects large files early, and the loop check still counts the
    // bytes actually read.
    if(input.Length>Limit*2)
    {
      throw new InvalidDataException("管理ファイルサイズ上限");
    }

    using var bytes=new MemoryStream();
    byte[] buffer=new byte[4096];
    int count;
    while((count=input.Read(buffer))>0)
    {
      if(bytes.Length+count>Limit*2)
      {
        throw new InvalidDataException("管理ファイルサイズ上限");
      }

      bytes.Write(buffer,0,count);
    }

    return bytes.ToArray();
  }
  internal static WorkspaceDocument Read(string path)=>ReadBytes(ReadRaw(path));
  // System.Text.Json は重複項目を上書きで受理するため、破損検知前に専用の走査で拒否する。
  static void Unique(JsonElement value)
  {
    // Recursion reaches keys nested at any depth inside objects and arrays; names are compared
    // ordinally, so differently cased keys do not count as duplicates.
    if(value.ValueKind==JsonValueKind.Object)
    {
      var names=new HashSet<string>();
      foreach(var property in value.EnumerateObject())
      {
        if(!names.Add(property.Name))
        {
          throw new InvalidDataException("JSON項目重複");
        }

        Unique(property.Value);
      }
    }
    else if(value.ValueKind==JsonValueKind.Array)
    {
      foreach(var item in value.EnumerateArray())
      {
        Unique(item);
      }
    }
  }

  internal static WorkspaceDocument ReadBytes(byte[] file)
  {
    if(file.Length>Limit*2)
    {
      throw new InvalidDataException("管理ファイルサイズ上限");
    }

    try
    {
      using var input=new MemoryStream(file,false);
      using var zip=new ZipArchive(input,ZipArchiveMode.Read);
      // The declared entry length comes from the archive header, so the read loop below counts the
      // real decompressed bytes again.
      if(zip.Entries.Count!=1||zip.Entries[0].FullName!="workspace.json"||zip.Entries[0].Length>Limit*2)
      {
        throw new InvalidDataException("圧縮管理ファイル形式不正");
      }

      using var source=zip.Entries[0].Open();
      using var raw=new MemoryStream();
      byte[] buffer=new byte[4096];
      int count;
      while((count=source.Read(buffer))>0)
      {
        if(raw.Length+count>Limit*2)
        {
          throw new InvalidDataException("展開サイズ上限");
        }

        raw.Write(buffer,0,count);
      }
      byte[] envelopeJson=raw.ToArray();
      // The duplicate scan must run before deserialization, because the serializer would silently
      // keep the last value.
      using(var outer=JsonDocument.Parse(envelopeJson))
      {
        Unique(outer.RootElement);
      }
      var envelope=JsonSerializer.Deserialize<Envelope>(envelopeJson,Workspace.Options)
        ?? throw new InvalidDataException("管理情報不足");
      if(envelope.Format!=1)
      {
        throw new InvalidDataException("未知保存形式");
      }

      byte[] payload=Convert.FromBase64String(envelope.Payload);
      if(payload.Length>Limit||BytesToken(payload)!=envelope.Sha256)
      {
        throw new InvalidDataException("管理ファイル破損");
      }

      // The same duplicate scan is repeated on the decoded payload, since the envelope scan only
      // sees it as one base64 string.
      using(var inner=JsonDocument.Parse(payload))
      {
        Unique(inner.RootElement);
      }
      var state=JsonSerializer.Deserialize<WorkspaceDocument>(payload,Workspace.Options)
        ?? throw new InvalidDataException("管理内容不足");
      Workspace.Validate(state);
      return state;
    }
    catch(Exception exception) when(exception is InvalidDataException||exception is JsonException||exception is FormatException||exception is ArgumentException)
    {
      // Every parse, base64, hash or validation failure is rethrown as one InvalidDataException,
      // with the original kept as the inner exception.
      throw new InvalidDataException("管理ファイルが破損しているか、対応していない形式のため開けません。正常な管理ファイルか、別の世代バックアップを選択してください。",exception);
    }
  }
  /// <summary>
  /// A null expected allows creating a new file only; otherwise expected must equal the hash of the
  /// file's current bytes. Setting fail forces an IOException after the temp file is written.
  /// </summary>
  internal static void Save(string path,WorkspaceDocument state,string? expected,bool fail)
  {
    Workspace.Validate(state);
    // The lock file is opened with no sharing and held until the method returns, so a concurrent
    // Save on the same path fails here.
    using var guard=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    if(expected is null&&File.Exists(path))
    {
      throw new IOException("既存ファイルへの別名保存はできません");
    }

    if(expected is not null&&(!File.Exists(path)||FileToken(path)!=expected))
    {
      throw new IOException("保存先が更新・削除されています。再読込または別名保存が必要です");
    }

    byte[] payload=JsonSerializer.SerializeToUtf8Bytes(state,Workspace.Options);
    if(payload.Length>Limit)
    {
      throw new InvalidDataException("管理ファイルサイズ上限");
    }

    byte[] envelope=JsonSerializer.SerializeToUtf8Bytes(new Envelope(1,Convert.ToBase64String(payload),BytesToken(payload)),Workspace.Options);
    string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
    string? backup=null;
    bool committed=false;
    try
    {
      using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))
      {
        // The archive is disposed with leaveOpen set to true, so its central directory gets
        // written and then flushed to disk through output.
        using(var zip=new ZipArchive(output,ZipArchiveMode.Create,true))
        using(var bytes=zip.CreateEntry("workspace.json",CompressionLevel.Optimal).Open())
        {
          bytes.Write(envelope);
        }
        output.Flush(true);
      }
      if(fail)
      {
        throw new IOException("保存失敗注入");
      }

      if(File.Exists(path))
      {
        // The backup is captured before the replace, and File.Replace also keeps the previous file
        // as path.bak.
        backup=Backups.Capture(path);
        File.Replace(temp,path,path+".bak");
      }
      else
      {
        File.Move(temp,path);
      }

      // committed is set before Prune, so an exception from Prune does not delete the captured
      // backup.
      committed=true;
      Backups.Prune(path,state.BackupGenerations);
    }
    finally
    {
      if(File.Exists(temp))
      {
        File.Delete(temp);
      }

      // A backup is removed only when the new file never took the target's place.
      if(!committed&&backup is not null&&File.Exists(backup))
      {
        File.Delete(backup);
      }
    }
  }
}
