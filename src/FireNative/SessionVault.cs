/*
 * Manages one session folder under a root, with access limited to the current user, SYSTEM and
 * Administrators. Named strings are stored there as files encrypted with machine-scope DPAPI. The
 * constructor creates a fresh folder and fails if it already exists, while Open reattaches to an
 * existing one. Both reject a root or session folder that is a reparse point.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace FireNative {
    public sealed class SessionVault {
        public string DirectoryPath { get; private set; }

        SessionVault() {}

        /// <summary>
        /// Unlike the constructor, it creates and changes nothing, so the scheduled cleanup can
        /// reach a folder left behind by Enroll.
        /// </summary>
        public static SessionVault Open(string root, string id) {
            FireApi.ValidateId(id);
            string rootFull=Path.GetFullPath(root);
            string directory=Path.Combine(rootFull,id);
            if(!Directory.Exists(rootFull) || !Directory.Exists(directory)
               ||(new DirectoryInfo(rootFull).Attributes&FileAttributes.ReparsePoint)!=0
               ||(new DirectoryInfo(directory).Attributes&FileAttributes.ReparsePoint)!=0) {
                throw new IOException("Invalid FIRE session directory");
            }
            return new SessionVault{DirectoryPath=directory};
        }

        public SessionVault(string root, string id) {
            FireApi.ValidateId(id);
            string rootFull=Path.GetFullPath(root);
            if(!Directory.Exists(rootFull))Directory.CreateDirectory(rootFull);
            if((new DirectoryInfo(rootFull).Attributes&FileAttributes.ReparsePoint)!=0)
                throw new IOException("FIRE root must not be a link");
            // The root is secured before the session folder is created inside it.
            Secure(rootFull);
            DirectoryPath=Path.Combine(rootFull,id);
            // Refusing an existing path keeps a new session from reusing files left by another.
            if(Directory.Exists(DirectoryPath) || File.Exists(DirectoryPath))
                throw new IOException("Session directory already exists");
            Directory.CreateDirectory(DirectoryPath);
            if((new DirectoryInfo(DirectoryPath).Attributes&FileAttributes.ReparsePoint)!=0)
                throw new IOException("Session directory must not be a link");
            Secure(DirectoryPath);
        }

        static void Secure(string path) {
            DirectorySecurity security=new DirectorySecurity();
            // Drops inherited rules without copying them, so only the three accounts below get
            // access, and the rules pass down to every child file and folder.
            security.SetAccessRuleProtection(true,false);
            InheritanceFlags flags=InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit;
            foreach(SecurityIdentifier sid in new[]{WindowsIdentity.GetCurrent().User,
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)}){
                security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,flags,PropagationFlags.None,AccessControlType.Allow));
            }
            Directory.SetAccessControl(path,security);
        }

        public void SaveSecret(string name, string value) {
            // Names allow only lowercase letters, digits and hyphens, so the resulting file name
            // cannot point outside the folder.
            if(name==null || !Regex.IsMatch(name,"^[a-z0-9-]{1,32}$")) throw new ArgumentException("Invalid state name");
            byte[] data=Encoding.UTF8.GetBytes(value);
            try {
                // LocalMachine scope lets any account on this machine decrypt; reading the file is
                // limited by the folder permissions.
                byte[] cipher=ProtectedData.Protect(data,null,DataProtectionScope.LocalMachine);
                string path=Path.Combine(DirectoryPath,name+".bin");
                // Writes to a unique temp file, flushes it to disk, then swaps it into place so an
                // interrupted write never leaves a partial secret file.
                string temp=Path.Combine(DirectoryPath,"."+name+"-"+Guid.NewGuid().ToString("N")+".tmp");
                try {
                    using(FileStream stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                        stream.Write(cipher,0,cipher.Length);
                        stream.Flush(true);
                    }
                    if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path);
                } finally {
                    // Removes the temp file if the move or replace did not consume it.
                    if(File.Exists(temp))File.Delete(temp);
                }
            } finally { Array.Clear(data,0,data.Length); }
        }

        public string LoadSecret(string name) {
            if(name==null || !Regex.IsMatch(name,"^[a-z0-9-]{1,32}$")) throw new ArgumentException("Invalid state name");
            byte[] cipher=File.ReadAllBytes(Path.Combine(DirectoryPath,name+".bin"));
            byte[] data=ProtectedData.Unprotect(cipher,null,DataProtectionScope.LocalMachine);
            // The plaintext bytes are zeroed after decoding; the returned string itself stays in
            // memory.
            try { return Encoding.UTF8.GetString(data); } finally { Array.Clear(data,0,data.Length); }
        }
    }
}
