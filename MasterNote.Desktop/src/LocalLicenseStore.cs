using System; using System.IO; namespace MasterNote.Desktop;
/// <summary>Keeps the local license file under <c>user-data/license.mnlicense</c>.
/// The caller supplies a verifier; the file is written through a temporary file so it never holds partial content.</summary>
public sealed class LocalLicenseStore {
 private readonly string dataDir;
 public LocalLicenseStore(string applicationDirectory)=>dataDir=applicationDirectory;
 public string FilePath=>Path.Combine(dataDir,"user-data","license.mnlicense");
 public byte[]? Read()=>File.Exists(FilePath)?File.ReadAllBytes(FilePath):null;
 /// <summary>
 /// verify runs before anything is written.
 /// </summary>
 public void Save(byte[] bytes,Action<byte[]> verify){ verify(bytes);Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);var temp=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
  // The complete temp file replaces the target in one move. finally removes the temp if the move
  // did not happen.
  try{File.WriteAllBytes(temp,bytes);File.Move(temp,FilePath,true);}finally{if(File.Exists(temp))File.Delete(temp);} }
}
