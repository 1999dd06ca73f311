using UnityEngine;

// A hero is a head, a body, and a knack.
//
// The knacks: four start with something unusual, two master a tool — they swing the hammer
// or the axe harder and in less time.
public class Hero
{
    public readonly string title;
    public readonly string knack;      // for the picker
    public readonly string about;      // for the picker
    public readonly int look;          // which body
    public readonly Color hair;        // hair colour

    public static Hero Local { get; set; }

    public float speed = 1f;           // run and sprint
    public float jump = 1f;
    public float strike = 1f;          // what each blow takes off
    public Tool.Kind? weapon;
    public bool rides;

    // A heavy tool under a master hand: bigger blow, faster arms.
    public const float MasterStrike = 1.75f;
    public const float MasterSwing = 1.5f;

    public bool Masters(Tool.Kind kind) => weapon == kind;

    public float StrikeWith(Tool.Kind kind) => strike * (Masters(kind) ? MasterStrike : 1f);
    public float SwingWith(Tool.Kind kind) => Masters(kind) ? MasterSwing : 1f;

    Hero(string title, string knack, string about, int look, Color hair)
    {
        this.title = title; this.knack = knack; this.about = about;
        this.look = look; this.hair = hair;
    }

    public static readonly Hero[] All =
    {
        new Hero("Скороход", "бегает на 30 % быстрее", "Никто не добежит до ворот раньше.", 0,
            new Color(0.28f, 0.18f, 0.11f)) { speed = 1.3f },
        new Hero("Акробатка", "прыгает вдвое выше", "Ящики, заборы и чужие головы — не преграда.", 3,
            new Color(0.70f, 0.58f, 0.40f)) { jump = 2f },
        new Hero("Молотобоец", "мастер кувалды", "Кувалдой бьёт на 75 % сильнее и в полтора раза быстрее.", 2,
            new Color(0.12f, 0.09f, 0.07f)) { weapon = Tool.Kind.Sledgehammer },
        new Hero("Наездница", "ездит на кенгуру", "Зовёт его к себе, где бы ни стояла, и учит ездить того, кто сидит сзади.", 1,
            new Color(0.62f, 0.30f, 0.15f)) { rides = true },
        new Hero("Лесоруб", "мастер топора", "Топором бьёт на 75 % сильнее и в полтора раза быстрее.", 4,
            new Color(0.55f, 0.40f, 0.24f)) { weapon = Tool.Kind.Hatchet },
        new Hero("Силачка", "бьёт на 40 % сильнее", "Чем угодно и по кому угодно.", 5,
            new Color(0.45f, 0.20f, 0.10f)) { strike = 1.4f },
    };

    public static Hero Get(int index) => index >= 0 && index < All.Length ? All[index] : null;
}
