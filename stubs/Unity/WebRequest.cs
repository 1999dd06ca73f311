// Stand-in for Unity: webrequest part of the engine surface the game calls (UnityEngine and its packages can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UnityEngine.Networking
{
    public partial class DownloadHandler
    {
        public string text => throw new NotImplementedException();
    }
    public sealed partial class DownloadHandlerBuffer : DownloadHandler
    {
    }
    public partial class UnityWebRequest : IDisposable
    {
        public UnityWebRequest(string url, string method) { }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public UnityWebRequest.Result result => throw new NotImplementedException();
        public string error => throw new NotImplementedException();
        public long responseCode => throw new NotImplementedException();
        public void SetRequestHeader(string name, string value) => throw new NotImplementedException();
        public UnityWebRequestAsyncOperation SendWebRequest() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
        public enum Result
        {
            Success=1,
        }
    }
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
    public partial class UploadHandler
    {
    }
    public sealed partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { }
    }
}
