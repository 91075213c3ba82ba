/*
 * Runs a self-test of the engine and fails by throwing. It creates a fresh temp folder, checks
 * that Engine.Safe rejects eleven bad relative paths but accepts a normal one, and checks that
 * Engine.Verify rejects a bad signature. It then fakes an interrupted update and checks that
 * Engine.Recover restores the file. On success it returns 0 and writes PASS notes to the temp
 * folder and to the program's base folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Each rejection adds one to bad. The catch also sees the test's own "Accepted" exception, so it
/// rethrows that message instead of counting it.
/// </summary>
public static class Tests{public static int Run(){var r=Path.Combine(Path.GetTempPath(),"EmpyreanTests-"+Guid.NewGuid());Directory.CreateDirectory(r);var bad=0;foreach(var p in new[]{"../x","/x","C:/x","a:b","a\\b","CON.txt","x/../a","x//y","x. ","LPT1","a./b"}){try{Engine.Safe(r,p);throw new Exception("Accepted unsafe path: "+p);}catch(Exception ex){if(ex.Message.StartsWith("Accepted"))throw;bad++;}}Engine.Safe(r,"Data/Local/Lang.template");
    try{Engine.Verify("{\"payload\":\"e30=\",\"signature\":\"AA==\"}");throw new Exception("Invalid signature accepted");}catch(CryptographicException){}catch(Exception ex){if(ex.Message=="Invalid signature accepted")throw;}
    // The journal is left in the "applying" state with test.txt marked as existing. Recover should
    // then copy rollback/test.txt over "changed".
    var o=Engine.State(r);var target=Path.Combine(r,"test.txt");File.WriteAllText(target,"changed");Directory.CreateDirectory(Path.Combine(o,"rollback"));File.WriteAllText(Path.Combine(o,"rollback","test.txt"),"original");Engine.Atomic(Path.Combine(o,"journal.json"),Engine.Json.Serialize(new Journal{state="applying",operations=new List<Operation>{new Operation{path="test.txt",existed=true}}}));Engine.Recover(r);if(File.ReadAllText(target)!="original")throw new Exception("Recovery failed");File.WriteAllText(Path.Combine(r,"test-result.txt"),"PASS path guards, invalid signature, interrupted recovery");File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"selftest-result.txt"),"PASS "+bad+" malicious paths; signature rejection; recovery");return 0;}}
