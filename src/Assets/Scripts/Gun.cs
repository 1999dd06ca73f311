/*
 * Static weapon table: For builds a fresh Spec for each call by switching on Kind, and the other
 * helpers read from it. ClassOf and HeadBonus derive from that spec, and MaxHit combines damage
 * and head bonus. AmmoName and MaxAmmo are keyed by Class instead, so ammo limits follow the class
 * rather than the weapon.
 */
using UnityEngine;

public static class Gun
{
    /// <summary>
    /// Equals 255, which Valid rejects because it is not below Count.
    /// </summary>
    public const byte None = byte.MaxValue;
    /// <summary>
    /// Matches the three Kind members and is the upper bound Valid checks.
    /// </summary>
    public const int Count = 3;

    public const float HeadMultiplier = 2f;
    public const float AutoHeadMultiplier = 1.5f;

    /// <summary>
    /// Builds a whole Spec only to read its type field.
    /// </summary>
    public static Class ClassOf(Kind kind) => For(kind).type;
    /// <summary>
    /// Takes an int so raw values such as None can be checked before casting to Kind.
    /// </summary>
    public static bool Valid(int kind) => kind >= 0 && kind < Count;

    /// <summary>
    /// The default arm catches Sniper and also any out-of-range value cast to Kind, so such a value
    /// yields the sniper spec.
    /// </summary>
    public static Spec For(Kind kind) => kind switch
    {
        Kind.Pistol => new Spec
        {
            name       = "Пистолет",
            accusative = "пистолет",
            about      = "Пятнадцать патронов. Можно взять два — по одному в каждую руку.",

            type     = Class.Handgun,
            damage   = 30f,
            interval = 0.16f,
            magazine = 15,
            reload   = 1.4f,

            spread  = 1.4f,
            bloom   = 0f,
            recoil  = 2.2f,
            push    = 1f,
            fling   = 2.6f,

            range = 70f,
            size  = 0.4f,
        },

        Kind.Rifle => new Spec
        {
            name       = "Автомат",
            accusative = "автомат",
            about      = "Тридцать патронов, десять в секунду: очередь отталкивает стаю и держит её.",

            type     = Class.Automatic,
            damage   = 18f,
            interval = 0.1f,
            magazine = 30,
            reload   = 2f,

            spread  = 1.5f,
            bloom   = 0.3f,
            recoil  = 0.9f,
            push    = 0.85f,
            fling   = 0.6f,

            range = 80f,
            size  = 0.5f,
        },

        _ => new Spec
        {
            name       = "Снайперка",
            accusative = "снайперку",
            about      = "Прицел на ПКМ. Пуля прошивает всю стаю, и тела разлетаются.",

            type     = Class.Sniper,
            damage   = 160f,
            interval = 1.2f,
            magazine = 5,
            reload   = 2.8f,

            spread    = 4f,
            bloom     = 0f,
            aimSpread = 0f,
            recoil    = 7f,
            push      = 2.4f,
            fling     = 6.5f,

            pierce = 99,

            zoom  = 5f,
            shove = 2.5f,
            bolt  = true,

            range = 240f,
            size  = 0.85f,
        },
    };

    /// <summary>
    /// Rifle gets 1.5, while Pistol and Sniper get 2.
    /// </summary>
    public static float HeadBonus(Kind kind) =>
        ClassOf(kind) == Class.Automatic ? AutoHeadMultiplier : HeadMultiplier;

    // Ammo pools are shared per class, not per weapon variant.
    public static string AmmoName(Class type) => type switch
    {
        Class.Handgun   => "пистолетные",
        Class.Automatic => "автоматные",
        _               => "винтовочные",
    };

    /// <summary>
    /// The default arm covers the Sniper class.
    /// </summary>
    public static int MaxAmmo(Class type) => type switch
    {
        Class.Handgun   => 150,
        Class.Automatic => 360,
        _               => 40,
    };

    /// <summary>
    /// Sniper gives 160 * 2 * 1.7 + 1 = 545, Pistol gives 103, and Rifle gives 18 * 1.5 * 1.7 + 1 =
    /// 46.9.
    /// </summary>
    public static float MaxHit(Kind kind) => For(kind).damage * HeadBonus(kind) * 1.7f + 1f;

    public enum Kind : byte { Pistol, Rifle, Sniper }
    public enum Class : byte { Handgun, Automatic, Sniper }

    /// <summary>
    /// Fields left unset in For default to zero or false, so Pistol and Rifle have no pierce, zoom,
    /// shove or bolt.
    /// </summary>
    public struct Spec
    {
        public string name, accusative, about;

        public Class type;
        public float damage, interval;
        public int magazine;
        public float reload;
        public float spread;

        public float bloom;
        public float aimSpread;

        public float recoil, push, fling;
        public int pierce;

        public float zoom;
        public float range, shove;
        public bool bolt;

        public float size;
    }
}
