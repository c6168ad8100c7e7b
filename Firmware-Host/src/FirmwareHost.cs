using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class FirmwareHost : ServiceBase {
    internal sealed class Request {
        public string Path, Serial, Fingerprint, Current;
        public int ProductId;
        public bool ReadOnly;
    }

    [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr SetupDiGetClassDevs(ref Guid guid, string name, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError=true)]
    static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr data, ref Guid guid, uint index, ref InterfaceData item);
    [DllImport("setupapi.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref InterfaceData item, IntPtr detail, uint length, out uint needed, IntPtr info);
    [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [StructLayout(LayoutKind.Sequential)]
    struct InterfaceData { public int Size; public Guid Class; public int Flags; public IntPtr Reserved; }

    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access, uint type, uint start, uint error, string binary, string group, IntPtr tag, string deps, string account, string password);
    [DllImport("advapi32.dll", SetLastError=true)] static extern bool StartService(IntPtr service, int argc, IntPtr args);
    [DllImport("advapi32.dll", SetLastError=true)] static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(IntPtr service);

    const string ServiceId="AlnoMexFirmwareTrial";
    string jobFolder;

    static int Main(string[] args) {
        try {
            if(args.Length==1 && args[0]=="--inspect") { Console.WriteLine(Ready(LocalWorker())); return 0; }
            if(args.Length==2 && args[0]=="--service") { Run(new FirmwareHost(args[1])); return 0; }
            if(args.Length==2 && args[0]=="--elevate") return Elevate(args[1]);
            if(args.Length==2 && (args[0]=="--update"||args[0]=="--test")) return Client(args[1],args[0]=="--test");
            throw new ArgumentException("Modo no admitido.");
        } catch(Exception ex) { Emit(new Dictionary<string,object>{{"event","error"},{"stage","native-service"},{"error",ex.Message}}); return 1; }
    }

    FirmwareHost(string folder){ServiceName=ServiceId;CanStop=false;AutoLog=false;jobFolder=folder;}
    protected override void OnStart(string[] args){new Thread(Serve){IsBackground=true}.Start();}

    static JavaScriptSerializer Json() { return new JavaScriptSerializer(); }
    static void Emit(object value){Console.WriteLine(Json().Serialize(value));Console.Out.Flush();}
    static void Check(bool ok){if(!ok)throw new Win32Exception(Marshal.GetLastWin32Error());}

    static Request Identity(){
        Guid guid=new Guid("020bc73c-0dca-4ee3-96d5-ab006ada5938");
        IntPtr set=SetupDiGetClassDevs(ref guid,null,IntPtr.Zero,0x12);if(set==new IntPtr(-1))Check(false);
        string path=null;int count=0;
        try{
            for(uint i=0;i<256;i++){
                InterfaceData item=new InterfaceData{Size=Marshal.SizeOf(typeof(InterfaceData))};
                if(!SetupDiEnumDeviceInterfaces(set,IntPtr.Zero,ref guid,i,ref item)){int err=Marshal.GetLastWin32Error();if(err==259)break;Check(false);}
                uint needed;SetupDiGetDeviceInterfaceDetail(set,ref item,IntPtr.Zero,0,out needed,IntPtr.Zero);
                IntPtr buffer=Marshal.AllocHGlobal((int)needed);
                try{
                    Marshal.WriteInt32(buffer,IntPtr.Size==8?8:6);Check(SetupDiGetDeviceInterfaceDetail(set,ref item,buffer,needed,out needed,IntPtr.Zero));
                    string candidate=Marshal.PtrToStringUni(new IntPtr(buffer.ToInt64()+4)).ToLowerInvariant();
                    if(candidate.Contains("vid_045e")){count++;path=candidate;}
                }finally{Marshal.FreeHGlobal(buffer);}
            }
        }finally{SetupDiDestroyDeviceInfoList(set);}
        XboxCatalog.Entry entry=path==null?null:XboxCatalog.FromPath(path);
        if(count!=1 || entry==null || FirmwareProfiles.Find(entry.productId)==null) throw new IOException("Conecta solamente un Xbox USB con perfil de firmware disponible.");
        return new Request{ProductId=entry.productId,Serial=path.Split('#')[2],Fingerprint=FirmwareCatalog.Hash(System.Text.Encoding.UTF8.GetBytes(path))};
    }

    static void CheckIdentity(Request expected){Request actual=Identity();if(actual.ProductId!=expected.ProductId||actual.Serial!=expected.Serial||actual.Fingerprint!=expected.Fingerprint)throw new IOException("El mando cambio desde la confirmacion.");}

    static byte[] Image(string path,int pid) {
        return FirmwareProfiles.Image(path,pid);
    }

    static void CheckCurrent(Request request) {
        FirmwareProfiles.CheckCurrent(FirmwareProfiles.Find(request.ProductId),request.Current);
    }

    static void Resource(string name, string path) {
        using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using(FileStream output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read)) {
            if(stream==null) throw new IOException("Falta el componente nativo.");
            stream.CopyTo(output);
        }
    }

    static string LocalWorker() {
        string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PrisaTo","FirmwareTrial",Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);string path=Path.Combine(folder,"Firmware-Worker.exe");Resource("Firmware-Worker.exe",path);return path;
    }

    static Process Native(string path,string arguments) {
        Process process=new Process{StartInfo=new ProcessStartInfo(path,arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true}};
        process.Start();process.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs e){};process.BeginErrorReadLine();return process;
    }

    static string Ready(string worker) {
        using(Process process=Native(worker,"--inspect")){
            Task<string> reader=Task.Factory.StartNew(delegate { return process.StandardOutput.ReadLine(); });
            if(!reader.Wait(15000)){process.Kill();throw new IOException("La identificacion no respondio.");}
            string line=reader.Result;
            if(line==null || !process.WaitForExit(5000) || process.ExitCode!=0) throw new IOException("Identificacion incompleta.");
            Dictionary<string,object> value=Json().Deserialize<Dictionary<string,object>>(line);
            if(Convert.ToString(value["event"])!="ready"||!XboxCatalog.FirmwareQueryUsb(Convert.ToInt32(value["pid"]))) throw new IOException("El componente no identifico un Xbox GIP USB del catalogo.");
            return line;
        }
    }

    static void Protect(string dir,SecurityIdentifier owner){
        DirectorySecurity security=new DirectorySecurity();
        security.SetAccessRuleProtection(true,false);
        foreach(SecurityIdentifier sid in new[]{new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})
            security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.SetAccessControl(dir,security);
    }

    static int Elevate(string requestFile) {
        if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new IOException("Windows requiere autorizar el servicio de actualizacion.");
        SecurityIdentifier owner=(SecurityIdentifier)File.GetAccessControl(requestFile).GetOwner(typeof(SecurityIdentifier));if(owner.Value=="S-1-5-32-544")owner=WindowsIdentity.GetCurrent().User;
        if(!owner.Value.StartsWith("S-1-5-21-",StringComparison.Ordinal))throw new IOException("Propietario de solicitud no admitido.");
        Request request=Json().Deserialize<Request>(File.ReadAllText(requestFile));CheckCurrent(request);CheckIdentity(request);byte[] image=Image(request.Path,request.ProductId);
        string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PrisaTo-Firmware-Trial");
        if(!Directory.Exists(root))Directory.CreateDirectory(root);
        if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("Carpeta de servicio no valida.");
        SecurityIdentifier rootOwner=(SecurityIdentifier)Directory.GetAccessControl(root).GetOwner(typeof(SecurityIdentifier));
        if(rootOwner.Value!=WindowsIdentity.GetCurrent().User.Value&&rootOwner.Value!="S-1-5-32-544"&&rootOwner.Value!="S-1-5-18")throw new IOException("Propietario de carpeta de servicio no valido.");
        Protect(root,owner);
        string dir=Path.Combine(root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);Protect(dir,owner);
        string executable=Path.Combine(dir,"Firmware-Host.exe");File.Copy(Assembly.GetExecutingAssembly().Location,executable);
        Resource("Firmware-Worker.exe",Path.Combine(dir,"Firmware-Worker.exe"));
        Resource("NativeFirmwareHealth.exe",Path.Combine(dir,"NativeFirmwareHealth.exe"));
        request.Path=Path.Combine(dir,"firmware.bin");File.WriteAllBytes(request.Path,image);File.WriteAllText(Path.Combine(dir,"request.json"),Json().Serialize(request));
        string locationFile=Path.Combine(Path.GetDirectoryName(requestFile),"service-location.txt");
        File.WriteAllText(locationFile,dir);
        IntPtr manager=OpenSCManager(null,null,0x3),service=IntPtr.Zero;if(manager==IntPtr.Zero)Check(false);
        try{
            service=CreateService(manager,ServiceId,"AlnoMex firmware local trial",0x00010014,0x10,3,1,"\""+executable+"\" --service \""+dir+"\"",null,IntPtr.Zero,null,null,null);
            if(service==IntPtr.Zero)Check(false);Check(StartService(service,0,IntPtr.Zero));
            using(ServiceController controller=new ServiceController(ServiceId)){do{Thread.Sleep(500);controller.Refresh();}while(controller.Status!=ServiceControllerStatus.Stopped);}
            return File.Exists(Path.Combine(dir,"done"))?Convert.ToInt32(File.ReadAllText(Path.Combine(dir,"done"))):1;
        }finally{if(service!=IntPtr.Zero){DeleteService(service);CloseServiceHandle(service);}CloseServiceHandle(manager);}
    }

    void Serve() {
        int outcome=1;string events=Path.Combine(jobFolder,"events.jsonl");
        try{
            Request request=Json().Deserialize<Request>(File.ReadAllText(Path.Combine(jobFolder,"request.json")));
            CheckCurrent(request);Image(request.Path,request.ProductId);CheckIdentity(request);
            using(Mutex mutex=new Mutex(false,@"Global\AlnoMexFirmwareTrialJob")) {
                bool owned=false;try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new IOException("Ya existe una actualizacion activa.");
                string worker=Path.Combine(jobFolder,"Firmware-Worker.exe");
                Dictionary<string,object> ready=Json().Deserialize<Dictionary<string,object>>(Ready(worker));if(Convert.ToInt32(ready["pid"])!=request.ProductId||Convert.ToString(ready["firmware"])!=request.Current)throw new IOException("El firmware de origen cambio.");CheckIdentity(request);
                if(request.ReadOnly){
                    using(Process check=Native(request.ProductId==746?Path.Combine(jobFolder,"NativeFirmwareHealth.exe"):worker,request.ProductId==746?"":"--inspect")){string line;while((line=check.StandardOutput.ReadLine())!=null)File.AppendAllText(events,line+Environment.NewLine);check.WaitForExit();outcome=check.ExitCode;}
                } else {
                using(Process process=Native(worker,"--update \""+request.Path+"\"")){
                    string line=process.StandardOutput.ReadLine();Dictionary<string,object> value=Json().Deserialize<Dictionary<string,object>>(line);if(Convert.ToString(value["event"])!="ready"||Convert.ToInt32(value["pid"])!=request.ProductId||Convert.ToString(value["firmware"])!=request.Current)throw new IOException("No coincide el mando al empezar.");CheckIdentity(request);
                    process.StandardInput.WriteLine("CONFIRM");process.StandardInput.Flush();
                    while((line=process.StandardOutput.ReadLine())!=null)File.AppendAllText(events,line+Environment.NewLine);
                    process.WaitForExit();outcome=process.ExitCode;
                } }}finally{if(owned)mutex.ReleaseMutex();}
            }
        }catch(Exception ex){File.AppendAllText(events,Json().Serialize(new Dictionary<string,object>{{"event","error"},{"stage","native-service"},{"error",ex.Message}})+Environment.NewLine);}
        finally{File.WriteAllText(Path.Combine(jobFolder,"done"),outcome.ToString());Stop();}
    }

    static int Client(string file,bool readOnly) {
        Request request=Identity();Image(file,request.ProductId);
        string worker=LocalWorker();
        string readyLine=Ready(worker);Dictionary<string,object> ready=Json().Deserialize<Dictionary<string,object>>(readyLine);
        if(Convert.ToInt32(ready["pid"])!=request.ProductId)throw new IOException("El PID cambio durante la identificacion.");request.Current=Convert.ToString(ready["firmware"]);CheckCurrent(request);
        request.Path=Path.GetFullPath(file);request.ReadOnly=readOnly;Console.WriteLine(readyLine);Console.Out.Flush();
        if(!readOnly && Console.ReadLine()!="CONFIRM") throw new IOException("Actualizacion sin confirmar.");
        CheckIdentity(request);
        string localDir=Path.GetDirectoryName(worker);
        string requestFile=Path.Combine(localDir,"request.json");File.WriteAllText(requestFile,Json().Serialize(request));
        ProcessStartInfo start=new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,"--elevate \""+requestFile+"\""){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
        using(Process elevation=Process.Start(start)){
        string serviceDir=null;int consumed=0;
        while(true) {
            string locationFile=Path.Combine(localDir,"service-location.txt");
            if(serviceDir==null && File.Exists(locationFile))serviceDir=File.ReadAllText(locationFile);
            if(serviceDir!=null)Tail(serviceDir,ref consumed);
            if(elevation.HasExited) break;
            Thread.Sleep(200);
        }
        if(serviceDir!=null)Tail(serviceDir,ref consumed);
        if(elevation.ExitCode!=0)throw new IOException("El servicio nativo no completo la operacion. Codigo "+elevation.ExitCode+".");
        return 0;
        }
    }

    static void Tail(string folder,ref int consumed) {
        string events=Path.Combine(folder,"events.jsonl");if(!File.Exists(events))return;
        string text;using(FileStream stream=new FileStream(events,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))using(StreamReader reader=new StreamReader(stream))text=reader.ReadToEnd();
        int complete=text.LastIndexOf('\n');if(complete<0)return;
        string[] lines=text.Substring(0,complete).Split('\n');
        while(consumed<lines.Length) {
            string line=lines[consumed++].TrimEnd('\r');if(line.StartsWith("{")){Console.WriteLine(line);Console.Out.Flush();}
        }
    }
}
