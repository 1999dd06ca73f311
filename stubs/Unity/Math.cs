// Stand-in for Unity: math part of the engine surface the game calls (UnityEngine and its packages can't be had here).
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

namespace UnityEngine
{
    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 min { get; set; }
        public Vector3 max { get; set; }
        public Vector3 extents { get; set; }
        public bool Contains(Vector3 point) => throw new NotImplementedException();
        public void Encapsulate(Vector3 point) => throw new NotImplementedException();
        public void Encapsulate(Bounds bounds) => throw new NotImplementedException();
        public void Expand(float amount) => throw new NotImplementedException();
        public void Expand(Vector3 amount) => throw new NotImplementedException();
    }
    public partial struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;
        public Color(float r, float g, float b, float a) { }
        public Color(float r, float g, float b) { }
        public static Color white => throw new NotImplementedException();
        public static Color black => throw new NotImplementedException();
        public float maxColorComponent => throw new NotImplementedException();
        public static Color Lerp(Color a, Color b, float t) => throw new NotImplementedException();
        public static Color operator +(Color a, Color b) => throw new NotImplementedException();
        public static Color operator -(Color a, Color b) => throw new NotImplementedException();
        public static Color operator *(Color a, Color b) => throw new NotImplementedException();
        public static Color operator *(Color a, float b) => throw new NotImplementedException();
    }
    public partial struct Color32
    {
        public Color32(byte r, byte g, byte b, byte a) { }
        public static implicit operator Color32(Color c) => throw new NotImplementedException();
    }
    public static partial class Mathf
    {
        public const float PI = 3.1415927f;
        public const float Deg2Rad = 0.017453292f;
        public const float Rad2Deg = 57.29578f;
        public static float Sin(float f) => throw new NotImplementedException();
        public static float Cos(float f) => throw new NotImplementedException();
        public static float Tan(float f) => throw new NotImplementedException();
        public static float Asin(float f) => throw new NotImplementedException();
        public static float Atan(float f) => throw new NotImplementedException();
        public static float Atan2(float y, float x) => throw new NotImplementedException();
        public static float Sqrt(float f) => throw new NotImplementedException();
        public static float Abs(float f) => throw new NotImplementedException();
        public static int Abs(int value) => throw new NotImplementedException();
        public static float Min(float a, float b) => throw new NotImplementedException();
        public static float Min(params float[] values) => throw new NotImplementedException();
        public static int Min(int a, int b) => throw new NotImplementedException();
        public static int Min(params int[] values) => throw new NotImplementedException();
        public static float Max(float a, float b) => throw new NotImplementedException();
        public static float Max(params float[] values) => throw new NotImplementedException();
        public static int Max(int a, int b) => throw new NotImplementedException();
        public static float Pow(float f, float p) => throw new NotImplementedException();
        public static float Exp(float power) => throw new NotImplementedException();
        public static float Log(float f) => throw new NotImplementedException();
        public static float Ceil(float f) => throw new NotImplementedException();
        public static float Floor(float f) => throw new NotImplementedException();
        public static float Round(float f) => throw new NotImplementedException();
        public static int CeilToInt(float f) => throw new NotImplementedException();
        public static int FloorToInt(float f) => throw new NotImplementedException();
        public static int RoundToInt(float f) => throw new NotImplementedException();
        public static float Sign(float f) => throw new NotImplementedException();
        public static float Clamp(float value, float min, float max) => throw new NotImplementedException();
        public static int Clamp(int value, int min, int max) => throw new NotImplementedException();
        public static float Clamp01(float value) => throw new NotImplementedException();
        public static float Lerp(float a, float b, float t) => throw new NotImplementedException();
        public static float LerpAngle(float a, float b, float t) => throw new NotImplementedException();
        public static float MoveTowards(float current, float target, float maxDelta) => throw new NotImplementedException();
        public static float MoveTowardsAngle(float current, float target, float maxDelta) => throw new NotImplementedException();
        public static float SmoothStep(float from, float to, float t) => throw new NotImplementedException();
        public static bool Approximately(float a, float b) => throw new NotImplementedException();
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime) => throw new NotImplementedException();
        public static float Repeat(float t, float length) => throw new NotImplementedException();
        public static float InverseLerp(float a, float b, float value) => throw new NotImplementedException();
        public static float DeltaAngle(float current, float target) => throw new NotImplementedException();
        public static float PerlinNoise(float x, float y) => throw new NotImplementedException();
    }
    public partial struct Matrix4x4
    {
        public static Matrix4x4 Translate(Vector3 vector) => throw new NotImplementedException();
        public Vector3 MultiplyPoint3x4(Vector3 point) => throw new NotImplementedException();
        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs) => throw new NotImplementedException();
    }
    public partial struct Quaternion
    {
        public Quaternion(float x, float y, float z, float w) { }
        public static Quaternion identity => throw new NotImplementedException();
        public Vector3 eulerAngles { get; set; }
        public static Quaternion Euler(float x, float y, float z) => throw new NotImplementedException();
        public static Quaternion Euler(Vector3 euler) => throw new NotImplementedException();
        public static Quaternion LookRotation(Vector3 forward) => throw new NotImplementedException();
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) => throw new NotImplementedException();
        public static Quaternion AngleAxis(float angle, Vector3 axis) => throw new NotImplementedException();
        public static Quaternion Inverse(Quaternion rotation) => throw new NotImplementedException();
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => throw new NotImplementedException();
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection) => throw new NotImplementedException();
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) => throw new NotImplementedException();
        public static float Angle(Quaternion a, Quaternion b) => throw new NotImplementedException();
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => throw new NotImplementedException();
        public static Vector3 operator *(Quaternion rotation, Vector3 point) => throw new NotImplementedException();
        public static bool operator ==(Quaternion lhs, Quaternion rhs) => throw new NotImplementedException();
        public static bool operator !=(Quaternion lhs, Quaternion rhs) => throw new NotImplementedException();
    }
    public static partial class Random
    {
        public static float Range(float minInclusive, float maxInclusive) => throw new NotImplementedException();
        public static int Range(int minInclusive, int maxExclusive) => throw new NotImplementedException();
        public static float value => throw new NotImplementedException();
        public static Vector2 insideUnitCircle => throw new NotImplementedException();
        public static Vector3 insideUnitSphere => throw new NotImplementedException();
        public static Vector3 onUnitSphere => throw new NotImplementedException();
        public static Quaternion rotation => throw new NotImplementedException();
        public static Quaternion rotationUniform => throw new NotImplementedException();
    }
    public partial struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
        public float xMin { get; set; }
        public float xMax { get; set; }
        public float yMin { get; set; }
        public float yMax { get; set; }
    }
    public partial struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { }
        public static Vector2 zero => throw new NotImplementedException();
        public static Vector2 one => throw new NotImplementedException();
        public static Vector2 up => throw new NotImplementedException();
        public static Vector2 down => throw new NotImplementedException();
        public Vector2 normalized => throw new NotImplementedException();
        public float magnitude => throw new NotImplementedException();
        public float sqrMagnitude => throw new NotImplementedException();
        public static float Distance(Vector2 a, Vector2 b) => throw new NotImplementedException();
        public static float Dot(Vector2 lhs, Vector2 rhs) => throw new NotImplementedException();
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => throw new NotImplementedException();
        public static Vector2 Scale(Vector2 a, Vector2 b) => throw new NotImplementedException();
        public static Vector2 ClampMagnitude(Vector2 vector, float maxLength) => throw new NotImplementedException();
        public static Vector2 operator +(Vector2 a, Vector2 b) => throw new NotImplementedException();
        public static Vector2 operator -(Vector2 a, Vector2 b) => throw new NotImplementedException();
        public static Vector2 operator *(Vector2 a, float d) => throw new NotImplementedException();
        public static Vector2 operator *(float d, Vector2 a) => throw new NotImplementedException();
        public static implicit operator Vector2(Vector3 v) => throw new NotImplementedException();
    }
    public partial struct Vector2Int
    {
        public int x { get; set; }
        public int y { get; set; }
        public Vector2Int(int x, int y) { }
        public static Vector2Int operator +(Vector2Int a, Vector2Int b) => throw new NotImplementedException();
        public static Vector2Int operator *(Vector2Int a, int b) => throw new NotImplementedException();
        public static bool operator ==(Vector2Int lhs, Vector2Int rhs) => throw new NotImplementedException();
        public static bool operator !=(Vector2Int lhs, Vector2Int rhs) => throw new NotImplementedException();
        public static implicit operator Vector2(Vector2Int v) => throw new NotImplementedException();
    }
    public partial struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z) { }
        public static Vector3 zero => throw new NotImplementedException();
        public static Vector3 one => throw new NotImplementedException();
        public static Vector3 up => throw new NotImplementedException();
        public static Vector3 down => throw new NotImplementedException();
        public static Vector3 left => throw new NotImplementedException();
        public static Vector3 right => throw new NotImplementedException();
        public static Vector3 forward => throw new NotImplementedException();
        public static Vector3 back => throw new NotImplementedException();
        public Vector3 normalized => throw new NotImplementedException();
        public float magnitude => throw new NotImplementedException();
        public float sqrMagnitude => throw new NotImplementedException();
        public static Vector3 Cross(Vector3 lhs, Vector3 rhs) => throw new NotImplementedException();
        public static float Dot(Vector3 lhs, Vector3 rhs) => throw new NotImplementedException();
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => throw new NotImplementedException();
        public static float Distance(Vector3 a, Vector3 b) => throw new NotImplementedException();
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => throw new NotImplementedException();
        public static float Angle(Vector3 from, Vector3 to) => throw new NotImplementedException();
        public static Vector3 Scale(Vector3 a, Vector3 b) => throw new NotImplementedException();
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta) => throw new NotImplementedException();
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta) => throw new NotImplementedException();
        public static Vector3 Reflect(Vector3 inDirection, Vector3 inNormal) => throw new NotImplementedException();
        public static Vector3 Max(Vector3 lhs, Vector3 rhs) => throw new NotImplementedException();
        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) => throw new NotImplementedException();
        public void Normalize() => throw new NotImplementedException();
        public static Vector3 operator +(Vector3 a, Vector3 b) => throw new NotImplementedException();
        public static Vector3 operator -(Vector3 a, Vector3 b) => throw new NotImplementedException();
        public static Vector3 operator -(Vector3 a) => throw new NotImplementedException();
        public static Vector3 operator *(Vector3 a, float d) => throw new NotImplementedException();
        public static Vector3 operator *(float d, Vector3 a) => throw new NotImplementedException();
        public static Vector3 operator /(Vector3 a, float d) => throw new NotImplementedException();
        public static bool operator ==(Vector3 lhs, Vector3 rhs) => throw new NotImplementedException();
        public static bool operator !=(Vector3 lhs, Vector3 rhs) => throw new NotImplementedException();
    }
    public partial struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;
        public Vector4(float x, float y, float z, float w) { }
    }
}
