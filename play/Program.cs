using System;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

// Starts the engine with the command line, loads the scene and runs frames until the game quits. A client takes the
// player's typed commands from standard input (see Devices.Help).
Host.Start(args);
Scene.Load(NetConfig.IsServer);
if (!NetConfig.IsServer)
{
    new Thread(() =>
    {
        for (string line; (line = Console.ReadLine()) != null;) Devices.Type(line);
    }) { IsBackground = true }.Start();
}
return Host.Run();
