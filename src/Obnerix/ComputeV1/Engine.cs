/*
 * Lists the 64-bit OpenCL devices, checks a job's arguments, and gives the chosen device to a Job,
 * with Result as a plain record of job output. Source text is sorted into one of two algorithm
 * labels, either by a prefix or by its exact SHA-256 digest, and that label picks the DNA domain
 * string. Start finds its device only by the DeviceKey that GetDevices builds, so both must build
 * keys the same way. ArtworkUniqueness rejects an image hash that, ignoring case, matches an
 * earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using App.Configuration;
using Resources;
namespace Obnerix.ComputeV1 {
 public sealed class Result { public int Schema {get;set;} public string Algorithm {get;set;} public string ComputeBackend {get;set;} public string ArtDna {get;set;} public string StyleSignature {get;set;} public string ProofStatus {get;set;} public string HardwareId {get;set;} public string JobNonce {get;set;} public string ComputeDeviceName {get;set;} public string GPUComputeName {get;set;} public string DeviceDriver {get;set;} public string DeviceKey {get;set;} public string PlatformName {get;set;} public string DeviceUuid {get;set;} public string PciBusId {get;set;} public int Width {get;set;} public int Height {get;set;} public int[][] Pixels {get;set;} public Parameters Parameters {get;set;} public string InputHash {get;set;} public string KernelHash {get;set;} public int Iterations {get;set;} public int TotalIterations {get;set;} public long DispatchCount {get;set;} public long WorkItems {get;set;} public long WorkItemCount {get;set;} public double ElapsedSeconds {get;set;} public string StartedUtc {get;set;} public string CreatedUtc {get;set;} public string FinalHash {get;set;} public string ImageFile {get;set;} public string RawPixelsFile {get;set;} public string ResultFile {get;set;} }
 public static class Engine {
  /// <summary>
  /// The prefix test runs first and compares ordinally. Without the prefix, only a UTF-8 SHA-256
  /// digest equal to a fixed value gives the second label. Null or any other text throws
  /// InvalidDataException.
  /// </summary>
  public static string ArtworkAlgorithm(string source) { if (source != null && source.StartsWith(StringTable.i(), StringComparison.Ordinal)) return StringTable.J(); if (source != null && Sha256Hex(Encoding.UTF8.GetBytes(source)) == StringTable.j()) return StringTable.K(); throw new InvalidDataException(StringTable.k()); }
  /// <summary>
  /// Calls ArtworkAlgorithm, so it throws for the same inputs, then maps the first label to one
  /// domain string and the other to a second.
  /// </summary>
  public static string ArtworkDnaDomain(string source) { return ArtworkAlgorithm(source) == StringTable.J() ? StringTable.l() : StringTable.L(); }
  /// <summary>
  /// BitConverter.ToString yields uppercase byte pairs with separators, and the replace and
  /// lowercase steps turn that into the digest text compared in ArtworkAlgorithm.
  /// </summary>
  internal static string Sha256Hex(byte[] b){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(b)).Replace(StringTable.M(),StringTable.m()).ToLowerInvariant();}
  /// <summary>
  /// Formats the same way as Sha256Hex but with no hashing, and Start uses it to make a nonce from
  /// random bytes.
  /// </summary>
  internal static string BytesToHex(byte[] b){return BitConverter.ToString(b).Replace(StringTable.M(),StringTable.m()).ToLowerInvariant();}
  /// <summary>
  /// Throws in a 32-bit process. Platforms are fetched twice, once for the count and once to fill
  /// the array. A device query returning -1 skips that platform, and other errors throw through
  /// Check. For a matching vendor, a non-blank extra name replaces Name, while OpenCLDeviceName
  /// keeps the first one. A byte query too short to decode leaves the field false, 0 or the table's
  /// empty value. For the fallback bus id, slot 26 gives 26&gt;&gt;3&amp;31 = 3 and 26&amp;7 = 2.
  /// DeviceKey holds both indices, so it changes if the enumeration order changes.
  /// </summary>
  public static Device[] GetDevices(){ if(IntPtr.Size!=8)throw new InvalidOperationException(StringTable.N());uint platformCount;OpenClNative.Check(OpenClNative.clGetPlatformIDs(0,null,out platformCount),StringTable.n());var platforms=new IntPtr[(int)platformCount];OpenClNative.Check(OpenClNative.clGetPlatformIDs(platformCount,platforms,out platformCount),StringTable.n());var result=new List<Device>();for(int i=0;i<platforms.Length;i++){uint deviceCount;int err=OpenClNative.clGetDeviceIDs(platforms[i],4,0,null,out deviceCount);if(err==-1)continue;OpenClNative.Check(err,StringTable.O());var devices=new IntPtr[(int)deviceCount];OpenClNative.Check(OpenClNative.clGetDeviceIDs(platforms[i],4,deviceCount,devices,out deviceCount),StringTable.O());for(int j=0;j<devices.Length;j++){var deviceHandle=devices[j];var info=new Device();info.PlatformIndex=i;info.DeviceIndex=j;info.Handle=deviceHandle;info.PlatformHandle=platforms[i];info.PlatformName=OpenClNative.PlatformString(platforms[i],0x0902);info.Name=OpenClNative.DeviceString(deviceHandle,0x102B);info.OpenCLDeviceName=info.Name;info.Vendor=OpenClNative.DeviceString(deviceHandle,0x102C);if(info.Vendor.ToLowerInvariant().Contains(StringTable.o())){var gpu=OpenClNative.DeviceString(deviceHandle,0x4038);if(!String.IsNullOrWhiteSpace(gpu))info.Name=gpu;}info.Driver=OpenClNative.DeviceString(deviceHandle,0x102D);info.OpenCLVersion=OpenClNative.DeviceString(deviceHandle,0x102F);info.OpenCLCVersion=OpenClNative.DeviceString(deviceHandle,0x103D);info.DeviceType=StringTable.P();var compilerAvailable=OpenClNative.DeviceBytes(deviceHandle,0x1028);info.CompilerAvailable=compilerAvailable.Length>=4&&BitConverter.ToInt32(compilerAvailable,0)!=0;var globalMemory=OpenClNative.DeviceBytes(deviceHandle,0x101F);info.GlobalMemoryBytes=globalMemory.Length>=8?BitConverter.ToUInt64(globalMemory,0):0;var uuid=OpenClNative.DeviceBytes(deviceHandle,0x106A);info.DeviceUuid=uuid.Length==16?BytesToHex(uuid):StringTable.m();info.NvidiaUuid=StringTable.m();info.PciBusId=StringTable.m();var pci=OpenClNative.DeviceBytes(deviceHandle,0x410F);if(pci.Length>=16)info.PciBusId=String.Format(StringTable.p(),BitConverter.ToUInt32(pci,0),BitConverter.ToUInt32(pci,4),BitConverter.ToUInt32(pci,8),BitConverter.ToUInt32(pci,12));else if(info.Vendor.ToLowerInvariant().Contains(StringTable.Q())){var busId=OpenClNative.DeviceBytes(deviceHandle,0x4008);var slotId=OpenClNative.DeviceBytes(deviceHandle,0x4009);if(busId.Length>=4&&slotId.Length>=4){uint slot=BitConverter.ToUInt32(slotId,0);info.PciBusId=String.Format(StringTable.q(),BitConverter.ToUInt32(busId,0),(slot>>3)&31,slot&7);}}info.DeviceKey=StringTable.R()+i+StringTable.r()+j+StringTable.r()+Sha256Hex(Encoding.UTF8.GetBytes(info.PlatformName+StringTable.S()+info.Name+StringTable.S()+info.DeviceUuid+StringTable.S()+info.PciBusId)).Substring(0,16);result.Add(info);}}return result.ToArray();}
  /// <summary>
  /// Checks run in order: size must be 128 or 256, steps must be 128 to 32768 inclusive, and
  /// hardwareId must not be blank. Devices are listed again on each call, and if keys repeat the
  /// last match wins. A blank nonce becomes 32 random bytes, or 64 hex characters. The nonce must
  /// match the same pattern as image hashes and is lowercased before the Job gets it.
  /// </summary>
  public static Job Start(string deviceKey,string hardwareId,string source,string outputDirectory,int steps,int size,string nonce){if(size!=128&&size!=256)throw new ArgumentException(StringTable.s());if(steps<128||steps>32768)throw new ArgumentException(StringTable.T());if(String.IsNullOrWhiteSpace(hardwareId))throw new ArgumentException(StringTable.t());Device selected=null;foreach(var d in GetDevices())if(d.DeviceKey==deviceKey)selected=d;if(selected==null)throw new ArgumentException(StringTable.U());if(!selected.CompilerAvailable)throw new InvalidOperationException(StringTable.u());if(String.IsNullOrWhiteSpace(nonce)){var nonceBytes=new byte[32];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(nonceBytes);nonce=BytesToHex(nonceBytes);}if(!Regex.IsMatch(nonce,StringTable.V()))throw new ArgumentException(StringTable.v());return new Job(selected,hardwareId,source,FileHelper.NormalizePath(outputDirectory),steps,size,nonce.ToLowerInvariant());}
 }
 public sealed class DuplicateArtworkException : InvalidOperationException { public DuplicateArtworkException():base(StringTable.W()){} }
 /// <summary>
 /// The new hash is checked first, and a null list counts as empty. The scan stops at the first
 /// stored entry that is malformed, which throws InvalidDataException, or at the first match, which
 /// throws DuplicateArtworkException.
 /// </summary>
 public static class ArtworkUniqueness { public static void RequireNew(string imageHash,string[] existingImageHashes){if(!IsImageHash(imageHash))throw new ArgumentException(StringTable.w());foreach(var old in existingImageHashes??new string[0]){if(!IsImageHash(old))throw new InvalidDataException(StringTable.X());if(String.Equals(old,imageHash,StringComparison.OrdinalIgnoreCase))throw new DuplicateArtworkException();}}
 /// <summary>
 /// Checks for null before the regex, which uses the same pattern that Start applies to nonces.
 /// </summary>
 static bool IsImageHash(string hash){return hash!=null&&Regex.IsMatch(hash,StringTable.V());}}
}
