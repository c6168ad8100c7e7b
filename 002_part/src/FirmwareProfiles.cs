using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class FirmwareProfiles {
    internal sealed class Profile {
        internal int Pid, Size;
        internal string Name, Hash, Version, Minimum;
    }
    internal static readonly Profile[] All=new[]{
 new Profile{Pid=0x2d1,Name="ARGO_045E_02D1_v_2_3_2381_0_h_njplsAihad0kqfLk9q_vSJtnqLsqbKn1rNx30aQmaVA=.bin",Hash="9e3a65b008a169dd24a9f2e4f6afef489b67a8bb2a6ca9f5acdc77d1a4266950",Version="2.3.2381.0",Minimum="0.0.0.0",Size=215605},
 new Profile{Pid=0x2dd,Name="LANG_045E_02DD_v_2_3_2385_0_h_taeCR9kp2JGnlKr6xXZQTvPIWHhio-yrYAhHlduoyX8=.bin",Hash="b5a78247d929d891a794aafac576504ef3c8587862a3ecab60084795dba8c97f",Version="2.3.2385.0",Minimum="2.0.0.0",Size=549248},
 new Profile{Pid=0x2e3,Name="TROY_045E_02E3_v_2_3_2388_0_h_nnMhxNoFdYEs9hOvIBHaH-gktO1QpcYta1e2GdxenIk=.bin",Hash="9e7321c4da0575812cf613af2011da1fe824b4ed50a5c62d6b57b619dc5e9c89",Version="2.3.2388.0",Minimum="2.0.0.0",Size=557440},
 new Profile{Pid=0x2ea,Name="CRET_045E_02EA_v_5_23_6_0_h_AZDo_HtQUW8EyQpUwUP66UomNyKFDktVpGrJvaXjcR0=.bin",Hash="0190e8fc7b50516f04c90a54c143fae94a263722850e4b55a46ac9bda5e3711d",Version="5.23.6.0",Minimum="3.1.1221.0",Size=1171712},
 new Profile{Pid=0xb00,Name="DELP_045E_0B00_v_5_23_6_0_h_JxWi1z5Qk2QjWtZUAC3puP7TebjR789X3GyCFqNKjtg=.bin",Hash="2715a2d73e509364235ad654002de9b8fed379b8d1efcf57dc6c8216a34a8ed8",Version="5.23.6.0",Minimum="5.21.3242.0",Size=1171712},
 new Profile{Pid=0xb12,Name="MERL_045E_0B12_v_5_23_6_0_h_jC-y7nRWRtQCHQCyi2rv6xtQpgikM6JG0r6lYE3A5pM=.bin",Hash="8c2fb2ee745646d4021d00b28b6aefeb1b50a608a433a246d2bea5604dc0e693",Version="5.23.6.0",Minimum="5.9.2709.0",Size=1171712},
 new Profile{Pid=0xb0a,Name="ZEPH_045E_0B0A_v_5_23_6_0_h_ZnK0Nu-AtZj861ppDU3Y-PQliz8HAAyzx9hGlTiiiP4=.bin",Hash="6672b436ef80b598fceb5a690d4dd8f8f4258b3f07000cb3c7d8469538a288fe",Version="5.23.6.0",Minimum="5.21.3242.0",Size=1687872}};
    internal static Profile Find(int pid){return All.FirstOrDefault(p=>p.Pid==pid);}
    internal static void CheckCurrent(Profile profile,string installed){Version version;if(profile==null||!Version.TryParse(installed,out version)||version==new Version(0,0,0,0)||version<new Version(profile.Minimum)||version>=new Version(profile.Version))throw new InvalidDataException("La version instalada debe ser inferior a "+(profile==null?"la referencia":profile.Version)+" y cumplir la version minima "+(profile==null?"del modelo":profile.Minimum)+".");}
    internal static object Validate(byte[] bytes,int pid,string expectedVersion){
        Profile profile=Find(pid);
        if(profile==null || expectedVersion!=profile.Version || bytes.Length!=profile.Size || bytes.Length<64 || bytes.Length>8388608) throw new InvalidDataException("Paquete fuera de los perfiles de prueba.");
        if(System.Text.Encoding.ASCII.GetString(bytes,0,4)!="rdhm" || BitConverter.ToUInt32(bytes,4)!=1 || BitConverter.ToUInt16(bytes,8)!=1118 || BitConverter.ToUInt16(bytes,10)!=pid || FirmwareCatalog.VersionAt(bytes,12)!=profile.Version) throw new InvalidDataException("El paquete no corresponde al modelo y version seleccionados.");
        uint count=BitConverter.ToUInt32(bytes,28);if(count<1 || count>10 || bytes.Length<64+count*64)throw new InvalidDataException("Tabla de componentes incompleta.");
        HashSet<uint> seen=new HashSet<uint>();
        List<Tuple<uint,uint>> ranges=new List<Tuple<uint,uint>>();
        List<object> parts=new List<object>();
        long total=64+count*64;
        for(int i=0;i<count;i++){
            int offset=64+i*64;uint target=BitConverter.ToUInt32(bytes,offset),flags=BitConverter.ToUInt32(bytes,offset+4);
            uint dataOffset=BitConverter.ToUInt32(bytes,offset+8),size=BitConverter.ToUInt32(bytes,offset+12);
            if(!seen.Add(target) || target<1 || target>7 || (flags&0xfffffffe)!=0 || size==0 || dataOffset<64+count*64 || (long)dataOffset+size>bytes.Length) throw new InvalidDataException("Componente fuera del paquete.");
            if(target==1 && (flags!=1 || pid!=0x2dd && pid!=0x2e3))throw new InvalidDataException("Bootloader sin exclusion critica.");
            if(ranges.Any(r=>dataOffset<r.Item2 && r.Item1<(long)dataOffset+size))throw new InvalidDataException("Componentes superpuestos.");
            ranges.Add(Tuple.Create(dataOffset,dataOffset+size));
            total+=size;
            parts.Add(new{Target=target,Final=(flags&1)!=0,Size=size,Version=FirmwareCatalog.VersionAt(bytes,offset+24)});
        }
        if(total!=bytes.Length || FirmwareCatalog.Hash(bytes)!=profile.Hash) throw new InvalidDataException("La huella del paquete no coincide con la referencia oficial revisada.");
        return parts;
    }
    internal static byte[] Image(string path,int pid){
        Profile profile=Find(pid);
        if(profile==null)throw new InvalidDataException("PID fuera de los perfiles de prueba.");
        using(FileStream stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){
            if(stream.Length!=profile.Size)throw new InvalidDataException("Longitud de imagen incorrecta.");
            byte[] bytes=new byte[profile.Size];
            int offset=0,read;
            while(offset<bytes.Length&&(read=stream.Read(bytes,offset,bytes.Length-offset))>0)offset+=read;
            if(offset!=bytes.Length)throw new InvalidDataException("Lectura de imagen incompleta.");
            Validate(bytes,pid,profile.Version);return bytes;
        }
    }
}
