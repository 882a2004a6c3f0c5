/*
 * Describes one movement ability of a build item as a JSON record made of a trigger (On), a kind
 * (Do) and many tuning numbers. Clamped fixes a loaded record in place: it maps names to the
 * constants, picks a trigger from TriggersFor and bounds every number. CleanList runs Clamped over
 * a whole list, then removes duplicates and caps its length. The ShouldSerialize methods use the
 * same Do/On pairs and the OneShot and Continuous flags to keep only the fields that matter in
 * saved JSON. The name and Text helpers turn constants and records into German or English labels
 * through Loc.Tr, and Presets build ready-made records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace LorviNex.Build.Items
{
    // Jede Fähigkeit braucht einen Auslöser und eine Art. Der Auslöser bestimmt, wann sie losgeht, die Art, was sie tut.
    internal sealed class AbilityDef
    {
        /// <summary>
        /// Upper bound on the entries CleanList keeps. Extra entries are cut after duplicates have
        /// been removed.
        /// </summary>
        internal const int Max = 4;

        // Auslöser, wann eine Fähigkeit losgeht.
        internal const string OnPress = "press";     // ein Klick
        /// <summary>
        /// Trigger values are matched case-insensitively by Clamped and then stored as these exact
        /// constants, so the case-sensitive switch statements below can rely on them.
        /// </summary>
        internal const string OnCharge = "charge";    // Klick laden, beim Loslassen los
        internal const string OnHold = "hold";        // Taste halten
        internal const string OnToggle = "toggle";    // Klick an und aus
        internal const string OnJump = "jump";        // Sprungtaste in der Luft
        internal const string OnHeld = "held";        // immer, wenn das Item in der Hand ist
        internal const string OnAir = "air";          // von selbst, sobald du in der Luft bist
        internal const string OnTie = "tie";          // Klick bindet es an
        /// <summary>
        /// The only kind that accepts this trigger is Launch (see TriggersFor). Placed is true only
        /// for that pair.
        /// </summary>
        internal const string OnPlaced = "placed";    // aufstellen wie die Scout-Kanone
        internal const string OnBack = "back";        // auf dem Rücken zünden
        /// <summary>
        /// With Platform this trigger is the one case that is neither OneShot nor Continuous, and
        /// CleanList keeps only one such entry.
        /// </summary>
        internal const string OnThrown = "thrown";    // geworfen, das Item ist dann weg
        internal const string OnWall = "wall";        // an der Wand

        // Art: was die Fähigkeit tut. In der Reihenfolge der Auswahlliste.
        internal const string Launch = "launch";
        /// <summary>
        /// Each kind string is also a JSON value, so renaming one changes what older saved files
        /// map to. Unknown kinds become the empty string in Clamped and are then dropped by
        /// CleanList.
        /// </summary>
        internal const string Thrust = "thrust";
        internal const string Float = "float";
        internal const string Glide = "glide";
        /// <summary>
        /// Parachute has no entry in TriggersFor, so Clamped always sets its trigger to OnAir. It
        /// also always ends up with no uses, fuel, cooldown or stamina.
        /// </summary>
        internal const string Parachute = "parachute";
        internal const string Rocket = "rocket";
        internal const string Rope = "rope";
        internal const string Chain = "chain";
        internal const string Grapple = "grapple";
        internal const string Platform = "platform";
        internal const string Piton = "piton";

        // Was bei einer Plattform entsteht.
        internal const string SpawnCloud = "cloud";
        internal const string SpawnShelf = "shelf";
        internal const string SpawnBounce = "bounce";

        internal const float RopeSegment = 0.75f;
        /// <summary>
        /// Shared upper bound: Clamped uses it both for rope Length and for the jump-off Force of a
        /// Platform.
        /// </summary>
        internal const float RopeMax = 30f;

        // Richtung, in die geschossen wird.
        internal const string DirLook = "look";
        /// <summary>
        /// Clamped falls back to DirUp for Thrust and to DirLook for every other kind when the
        /// stored direction is unknown.
        /// </summary>
        internal const string DirForward = "forward";
        internal const string DirUp = "up";
        internal const string DirBack = "back";

        // Effekt beim Auslösen und Dauerklang. "auto" heißt: je nach Art und Kraft.
        internal const string FxAuto = "auto";
        internal const string FxNone = "none";
        internal const string FxBlast = "blast";
        internal const string FxSmoke = "smoke";
        internal const string FxFlame = "flame";
        internal const string FxSparks = "sparks";
        internal const string FxMagic = "magic";
        internal const string LoopAuto = "auto";
        internal const string LoopNone = "none";
        internal const string LoopJetpack = "jetpack";
        internal const string LoopWind = "wind";

        /// <summary>
        /// These arrays are the lookup tables Clamped searches. Kinds is also documented as the
        /// order of the selection list, so reordering it changes that list.
        /// </summary>
        internal static readonly string[] Triggers = { OnPress, OnCharge, OnHold, OnToggle, OnJump, OnHeld, OnAir, OnTie, OnPlaced, OnBack, OnThrown, OnWall };
        internal static readonly string[] Kinds = { Launch, Thrust, Float, Glide, Parachute, Rocket, Rope, Chain, Grapple, Platform, Piton };
        internal static readonly string[] Spawns = { SpawnCloud, SpawnShelf, SpawnBounce };
        internal static readonly string[] Dirs = { DirLook, DirForward, DirUp, DirBack };
        internal static readonly string[] Fxs = { FxAuto, FxNone, FxBlast, FxSmoke, FxFlame, FxSparks, FxMagic };
        internal static readonly string[] Loops = { LoopAuto, LoopNone, LoopJetpack, LoopWind };

        /// <summary>
        /// On and Do are read by nearly every member below, so most other fields only have meaning
        /// through them. The defaults describe a click-fired Launch.
        /// </summary>
        [JsonProperty("on")]
        public string On = OnPress;
        [JsonProperty("do")]
        public string Do = Launch;
        [JsonProperty("force")]
        public float Force = 18f;
        [JsonProperty("dir")]
        public string Dir = DirLook;
        [JsonProperty("lift")]
        public float Lift = 0.25f;
        /// <summary>
        /// Upper bound 15 in Clamped. It is serialized only for a Launch that is not placed.
        /// </summary>
        [JsonProperty("fallProtect")]
        public float FallProtect = 3f;
        /// <summary>
        /// Zero by default. A value above 0.05 adds the tumbling note in Text, and a value above
        /// 0.2 switches the automatic effect of a Launch to blast.
        /// </summary>
        [JsonProperty("ragdoll")]
        public float Ragdoll;
        /// <summary>
        /// Clamped allows -1 to 1. A negative value makes Text describe the Float as rising instead
        /// of quoting a percentage.
        /// </summary>
        [JsonProperty("gravity")]
        public float Gravity = 0.5f;
        [JsonProperty("jump")]
        public float Jump = 1.5f;
        [JsonProperty("maxRise")]
        public float MaxRise;
        [JsonProperty("brake")]
        public float Brake = 0.6f;
        [JsonProperty("sideBrake")]
        public float SideBrake;
        [JsonProperty("forward")]
        public float Forward;
        [JsonProperty("airControl")]
        public float AirControl;
        [JsonProperty("range")]
        public float Range = 30f;
        [JsonProperty("length")]
        public float Length = 22.5f;
        /// <summary>
        /// Serialized only for Rope. Text then labels the rope as an anti-rope that rises.
        /// </summary>
        [JsonProperty("anti")]
        public bool Anti;
        [JsonProperty("spawn")]
        public string Spawn = SpawnCloud;
        [JsonProperty("hookTime")]
        public float HookTime = 2f;
        [JsonProperty("players")]
        public bool Players = true;
        [JsonProperty("angleUp")]
        public float AngleUp = 30f;
        [JsonProperty("angleDown")]
        public float AngleDown = 44f;
        [JsonProperty("fuse")]
        public float Fuse = 3f;
        [JsonProperty("burn")]
        public float Burn = 3f;
        [JsonProperty("steer")]
        public float Steer = 200f;
        [JsonProperty("explode")]
        public bool Explode = true;
        [JsonProperty("lifetime")]
        public float Lifetime = 30f;
        [JsonProperty("popHeight")]
        public float PopHeight = 100f;
        /// <summary>
        /// -1 means unlimited. Limited and Text only count a value above zero, and Clamped turns
        /// any negative number into -1 and any other number into a value from 1 to 999.
        /// </summary>
        [JsonProperty("uses")]
        public int Uses = -1;
        /// <summary>
        /// Same convention as Uses: negative becomes -1 (no limit), and anything else is bounded to
        /// 0.5 to 3600. It only counts for Continuous abilities.
        /// </summary>
        [JsonProperty("fuel")]
        public float Fuel = -1f;
        [JsonProperty("cooldown")]
        public float Cooldown;
        [JsonProperty("stamina")]
        public float Stamina;
        /// <summary>
        /// Serves two roles: the charge-up time for the OnCharge trigger and the hold time for
        /// Piton. Clamped keeps it between 0.2 and 5.
        /// </summary>
        [JsonProperty("charge")]
        public float Charge = 1f;
        [JsonProperty("breakWhenEmpty")]
        public bool BreakWhenEmpty;
        [JsonProperty("fx")]
        public string Fx = FxAuto;
        [JsonProperty("loop")]
        public string Loop = LoopAuto;
        [JsonProperty("untilLanding")]
        public bool UntilLanding = true;
        [JsonProperty("flightGravity")]
        public float FlightGravity = 1f;
        [JsonProperty("placeScale")]
        public float PlaceScale = 1f;
        /// <summary>
        /// Left out of JSON when null. Clamped reduces each angle modulo 360, keeping its sign (for
        /// example -370 becomes -10), and drops arrays with fewer than three values.
        /// </summary>
        [JsonProperty("placeRot", NullValueHandling = NullValueHandling.Ignore)]
        public float[] PlaceRot;      // x,y,z Winkel des aufgestellten Dings
        /// <summary>
        /// Left out when null. Clamped sets it to null when it is blank or cannot be parsed as an
        /// HTML color, but keeps a valid string as written, without trimming it.
        /// </summary>
        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
        public string Color;          // #RRGGBB

        // Gespeichert werden nur die Felder, die zur gewählten Art und zum Auslöser gehören.
        public bool ShouldSerializeForce()
        {
            // Newtonsoft calls each ShouldSerializeX method to decide whether field X is written.
            // Force is kept for a Platform only with the jump trigger, where it is the jump-off
            // speed that Text also shows.
            return Do == Launch || Do == Thrust || Do == Rocket || Do == Grapple || (Do == Platform && On == OnJump);
        }

        public bool ShouldSerializeAngleUp()
        {
            return Do == Chain;
        }

        public bool ShouldSerializeAngleDown()
        {
            return Do == Chain;
        }

        public bool ShouldSerializeRange()
        {
            // A Platform uses Range only when it is fired by click. Thrown and jump platforms save
            // no Range.
            return Do == Rope || Do == Chain || Do == Grapple || (Do == Platform && On == OnPress);
        }

        public bool ShouldSerializeLength()
        {
            return Do == Rope;
        }

        public bool ShouldSerializeAnti()
        {
            return Do == Rope;
        }

        public bool ShouldSerializeSpawn()
        {
            return Do == Platform;
        }

        public bool ShouldSerializeHookTime()
        {
            return Do == Grapple;
        }

        public bool ShouldSerializePlayers()
        {
            return Do == Grapple;
        }

        public bool ShouldSerializeFuse()
        {
            // Fuse is written for any placed trigger. After Clamped that can only be a Launch,
            // because OnPlaced is offered to no other kind.
            return Do == Rocket || On == OnPlaced;
        }

        public bool ShouldSerializeBurn()
        {
            return Do == Rocket;
        }

        public bool ShouldSerializeSteer()
        {
            return Do == Rocket;
        }

        public bool ShouldSerializeExplode()
        {
            return Do == Rocket;
        }

        public bool ShouldSerializeUntilLanding()
        {
            return Do == Launch;
        }

        public bool ShouldSerializeFlightGravity()
        {
            return Do == Launch;
        }

        public bool ShouldSerializeAirControl()
        {
            return Do == Launch;
        }

        public bool ShouldSerializePlaceRot()
        {
            // Both conditions are needed: a placed cannon with no rotation writes nothing, because
            // PlaceRot is also marked to ignore nulls.
            return Placed && PlaceRot != null;
        }

        public bool ShouldSerializePlaceScale()
        {
            return Placed;
        }

        public bool ShouldSerializeDir()
        {
            // A placed Launch has no Dir, Lift, FallProtect or Fx in JSON, so those values are not
            // meant to steer it.
            return (Do == Launch && On != OnPlaced) || Do == Thrust;
        }

        public bool ShouldSerializeLift()
        {
            return (Do == Launch && On != OnPlaced) || Do == Thrust || Do == Grapple;
        }

        public bool ShouldSerializeRagdoll()
        {
            return Do == Launch;
        }

        public bool ShouldSerializeFallProtect()
        {
            return Do == Launch && On != OnPlaced;
        }

        public bool ShouldSerializeMaxRise()
        {
            return Do == Thrust || Do == Float;
        }

        public bool ShouldSerializeGravity()
        {
            return Do == Float;
        }

        public bool ShouldSerializeJump()
        {
            return Do == Float;
        }

        public bool ShouldSerializeBrake()
        {
            return Do == Glide;
        }

        public bool ShouldSerializeSideBrake()
        {
            return Do == Glide;
        }

        public bool ShouldSerializeForward()
        {
            return Do == Glide;
        }

        public bool ShouldSerializeLifetime()
        {
            // Lifetime and PopHeight belong to the tie trigger whatever the kind, while Text only
            // mentions Lifetime for a tied Float.
            return On == OnTie;
        }

        public bool ShouldSerializePopHeight()
        {
            return On == OnTie;
        }

        public bool ShouldSerializeUses()
        {
            // Uses and Cooldown are written only for one-shot abilities and Fuel only for
            // continuous ones. This matches how Limited and Text read them.
            return OneShot;
        }

        public bool ShouldSerializeFuel()
        {
            return Continuous;
        }

        public bool ShouldSerializeCooldown()
        {
            return OneShot;
        }

        public bool ShouldSerializeStamina()
        {
            // Stamina and BreakWhenEmpty are saved for both groups. Clamped sets them to zero or
            // false for entries that are in neither group.
            return OneShot || Continuous;
        }

        public bool ShouldSerializeCharge()
        {
            // Saved for the charge trigger and for Piton. Those are the two places where Charge is
            // read as a time, in Text and in the presets.
            return On == OnCharge || Do == Piton;
        }

        public bool ShouldSerializeBreakWhenEmpty()
        {
            return OneShot || Continuous;
        }

        public bool ShouldSerializeFx()
        {
            return (Do == Launch && On != OnPlaced) || Do == Thrust || Do == Rope || Do == Chain || Do == Grapple;
        }

        public bool ShouldSerializeLoop()
        {
            return Do == Thrust || Do == Float || Do == Glide;
        }

        internal bool OneShot
        {
            get
            {
                // One-shot means a discrete firing that can be limited by Uses and Cooldown. Float
                // with the tie trigger is the only Float counted here. A thrown Platform is
                // excluded and also falls outside Continuous.
                return (Do == Launch && On != OnPlaced) || On == OnTie || Do == Rope || Do == Chain || Do == Grapple || (Do == Platform && On != OnThrown);
            }
        }

        internal bool Continuous
        {
            get
            {
                // OneShot is checked first, so a tied Float counts as one-shot and never as
                // continuous. Example: Float with OnHeld gives OneShot false and Continuous true.
                return !OneShot && (Do == Thrust || Do == Float || Do == Glide);
            }
        }

        internal bool Placed
        {
            get
            {
                // Only a Launch with OnPlaced qualifies. Clamped uses this flag to remove all
                // limits, and PlaceRot and PlaceScale are saved only when it is true.
                return Do == Launch && On == OnPlaced;
            }
        }

        internal bool World
        {
            get
            {
                // True for kinds whose shown presets also set Preset.World. Parachute, Launch,
                // Thrust, Float, Glide and Rocket are false.
                return Do == Rope || Do == Chain || Do == Grapple || Do == Platform || Do == Piton;
            }
        }

        internal bool UsesPrimary
        {
            get
            {
                // True for the click-driven triggers. Jump, held, air, placed, back, thrown and
                // wall triggers are false.
                return On == OnPress || On == OnCharge || On == OnHold || On == OnToggle || On == OnTie;
            }
        }

        internal bool Limited
        {
            get
            {
                // The ternary binds last, so this reads OneShot ? Uses > 0 : (Continuous && Fuel >
                // 0). Example: a jetpack preset (Thrust, Fuel 12) is not one-shot but is
                // continuous, so it is limited. The default Uses of -1 on a one-shot gives false.
                return OneShot ? Uses > 0 : Continuous && Fuel > 0f;
            }
        }

        internal static string[] TriggersFor(string kind)
        {
            string[] values;
            // The first entry of each array is the fallback Clamped uses when the stored trigger
            // is not allowed. Example: Launch with OnHold becomes OnPress.
            switch (kind)
            {
                case Launch:
                    values = new[] { OnPress, OnCharge, OnJump, OnPlaced };
                    break;
                case Rocket:
                    values = new[] { OnBack };
                    break;
                case Thrust:
                    values = new[] { OnHold, OnJump, OnToggle };
                    break;
                case Float:
                    values = new[] { OnTie, OnHeld, OnHold, OnToggle };
                    break;
                case Glide:
                    values = new[] { OnAir, OnHold, OnToggle };
                    break;
                case Rope:
                    values = new[] { OnPress };
                    break;
                case Chain:
                    values = new[] { OnPress };
                    break;
                case Grapple:
                    values = new[] { OnPress };
                    break;
                case Platform:
                    values = new[] { OnThrown, OnPress, OnJump };
                    break;
                case Piton:
                    values = new[] { OnWall };
                    break;
                default:
                    // Parachute, the empty string left by an unknown kind, and any other unlisted
                    // kind all get OnAir, so Clamped always finds at least one trigger.
                    values = new[] { OnAir };
                    break;
            }
            return values;
        }

        internal AbilityDef Clamped()
        {
            // The kind must be resolved first, because every later step reads Do. A null or
            // unknown value becomes the empty string, which CleanList uses to drop the entry.
            Do = Kinds.FirstOrDefault((string k) => string.Equals(k, Do, StringComparison.OrdinalIgnoreCase)) ?? "";
            string[] triggers = TriggersFor(Do);
            // Case-insensitive match limited to the triggers allowed for the kind, otherwise the
            // first allowed one. Example: Do Rocket with On "PRESS" becomes OnBack.
            On = triggers.FirstOrDefault((string t) => string.Equals(t, On, StringComparison.OrdinalIgnoreCase)) ?? triggers[0];
            Dir = Dirs.FirstOrDefault((string d) => string.Equals(d, Dir, StringComparison.OrdinalIgnoreCase)) ?? (Do == Thrust ? DirUp : DirLook);
            // The bounds depend on the kind: Launch allows 2 to 150, Platform 0 to RopeMax (30),
            // every other kind 2 to 80. Example: a Thrust with Force 120 is stored as 80, a
            // Platform with Force 0 stays 0.
            Force = ItemLook.Clamp(Force, Do == Platform ? 0f : 2f, Do == Launch ? 150f : Do == Platform ? RopeMax : 80f);
            AngleUp = ItemLook.Clamp(AngleUp, 0f, 85f);
            AngleDown = ItemLook.Clamp(AngleDown, 0f, 85f);
            // A Platform fired by click may reach at most 40, every other kind at most 80.
            Range = ItemLook.Clamp(Range, 2f, Do == Platform ? 40f : 80f);
            Length = ItemLook.Clamp(Length, 1.5f, RopeMax);
            Spawn = Spawns.FirstOrDefault((string s) => string.Equals(s, Spawn, StringComparison.OrdinalIgnoreCase)) ?? SpawnCloud;
            // A jump-triggered Platform may not create a shelf, so Clamped replaces it with a
            // cloud. Thrown and click platforms keep the shelf.
            if (Do == Platform && On == OnJump && Spawn == SpawnShelf)
            {
                Spawn = SpawnCloud;
            }
            HookTime = ItemLook.Clamp(HookTime, 0.3f, 6f);
            FlightGravity = ItemLook.Clamp(FlightGravity, 0.05f, 2f);
            AirControl = ItemLook.Clamp(AirControl, 0f, 40f);
            PlaceScale = ItemLook.Clamp(PlaceScale, 0.1f, 10f);
            if (PlaceRot != null)
            {
                PlaceRot = PlaceRot.Length >= 3 ? new[] { PlaceRot[0] % 360f, PlaceRot[1] % 360f, PlaceRot[2] % 360f } : null;
            }
            Lift = ItemLook.Clamp(Lift, 0f, 1f);
            Ragdoll = ItemLook.Clamp(Ragdoll, 0f, 5f);
            FallProtect = ItemLook.Clamp(FallProtect, 0f, 15f);
            MaxRise = ItemLook.Clamp(MaxRise, 0f, 40f);
            Gravity = ItemLook.Clamp(Gravity, -1f, 1f);
            Jump = ItemLook.Clamp(Jump, 0.5f, 4f);
            Brake = ItemLook.Clamp(Brake, 0f, 1f);
            SideBrake = ItemLook.Clamp(SideBrake, 0f, 1f);
            Forward = ItemLook.Clamp(Forward, 0f, 40f);
            Lifetime = ItemLook.Clamp(Lifetime, 2f, 600f);
            PopHeight = ItemLook.Clamp(PopHeight, 5f, 1000f);
            Fuse = ItemLook.Clamp(Fuse, 0.5f, 10f);
            Burn = ItemLook.Clamp(Burn, 0.3f, 3f);
            Steer = ItemLook.Clamp(Steer, 0f, 600f);
            // Rocket, placed cannons and every entry that is neither one-shot nor continuous lose
            // all limits here. The bounding steps below then leave the -1 values at -1.
            if (Do == Rocket || Placed || (!OneShot && !Continuous))
            {
                Uses = -1;
                Fuel = -1f;
                Cooldown = 0f;
                Stamina = 0f;
                BreakWhenEmpty = false;
            }
            // Runs after the reset so that values kept from the file are bounded too. Example:
            // Uses 0 becomes 1, Uses 5000 becomes 999, Uses -7 becomes -1.
            Uses = Uses < 0 ? -1 : Math.Max(1, Math.Min(999, Uses));
            Fuel = Fuel < 0f ? -1f : ItemLook.Clamp(Fuel, 0.5f, 3600f);
            Cooldown = ItemLook.Clamp(Cooldown, 0f, 60f);
            Stamina = ItemLook.Clamp(Stamina, 0f, 1f);
            Charge = ItemLook.Clamp(Charge, 0.2f, 5f);
            // Unknown effect or loop names fall back to auto instead of being dropped, so the
            // entry stays valid.
            Fx = Fxs.FirstOrDefault((string f) => string.Equals(f, Fx, StringComparison.OrdinalIgnoreCase)) ?? FxAuto;
            Loop = Loops.FirstOrDefault((string l) => string.Equals(l, Loop, StringComparison.OrdinalIgnoreCase)) ?? LoopAuto;
            Color color;
            // Only the parse result matters here. The parsed color is discarded and the original
            // string is kept.
            if (string.IsNullOrWhiteSpace(Color) || !ColorUtility.TryParseHtmlString(Color.Trim(), out color))
            {
                Color = null;
            }
            if (Do == Parachute)
            {
                Uses = -1;
                Fuel = -1f;
                Cooldown = 0f;
                Stamina = 0f;
                BreakWhenEmpty = false;
            }
            // Returns the same instance after changing it in place, so callers can chain the call,
            // as FromPreset and CleanList do.
            return this;
        }

        internal AbilityDef Clone()
        {
            // Copies by round-tripping through JSON, so it also applies the ShouldSerialize rules:
            // fields not written for this Do/On pairing come back with their declared defaults.
            // The copy is not passed through Clamped.
            return JsonConvert.DeserializeObject<AbilityDef>(JsonConvert.SerializeObject(this));
        }

        internal string EffectiveFx
        {
            get
            {
                // An explicit choice always wins. Only FxAuto is worked out from kind and force.
                if (Fx != FxAuto)
                {
                    return Fx;
                }
                if (Do == Thrust)
                {
                    return FxFlame;
                }
                if (Do == Launch)
                {
                    // Example: the cannon preset (Force 32) gives blast, and the rocket-jump
                    // preset (Force 22, Ragdoll 0) gives smoke.
                    return Force >= 25f || Ragdoll > 0.2f ? FxBlast : FxSmoke;
                }
                return Do == Rope || Do == Chain || Do == Grapple ? FxSmoke : FxNone;
            }
        }

        internal string EffectiveLoop
        {
            get
            {
                if (Loop != LoopAuto)
                {
                    return Loop;
                }
                if (Do == Thrust)
                {
                    return LoopJetpack;
                }
                // Only Thrust and Glide get an automatic sound loop. All other kinds stay silent
                // unless Loop is set explicitly.
                return Do == Glide ? LoopWind : LoopNone;
            }
        }

        internal static string KindName(string kind)
        {
            switch (kind)
            {
                case Launch:
                    return Loc.Tr("Abschuss", "Launch");
                case Thrust:
                    return Loc.Tr("Schub", "Thrust");
                case Float:
                    return Loc.Tr("Schweben", "Float");
                case Glide:
                    return Loc.Tr("Gleiten", "Glide");
                case Parachute:
                    return Loc.Tr("Fallschirm", "Parachute");
                case Rocket:
                    return Loc.Tr("Raketenflug", "Rocket flight");
                case Rope:
                    return Loc.Tr("Seil", "Rope");
                case Chain:
                    return Loc.Tr("Kette", "Chain");
                case Grapple:
                    return Loc.Tr("Enterhaken", "Grappling hook");
                case Platform:
                    return Loc.Tr("Plattform", "Platform");
                case Piton:
                    return Loc.Tr("Kletterhaken", "Piton");
                default:
                    // Unknown kinds are shown as their raw string. Unknown spawns, directions,
                    // effects and loops fall to the default label of their helper.
                    return kind;
            }
        }

        internal static string SpawnName(string spawn)
        {
            switch (spawn)
            {
                case SpawnShelf:
                    return Loc.Tr("Pilzbrett (Regalpilz)", "Shelf (shelf shroom)");
                case SpawnBounce:
                    return Loc.Tr("Sprungpilz", "Bounce shroom");
                default:
                    return Loc.Tr("Wolke (Wolkenpilz)", "Cloud (cloud fungus)");
            }
        }

        internal static string KindHint(string kind)
        {
            switch (kind)
            {
                case Launch:
                    return Loc.Tr("schießt dich weg – Kanone, Raketensprung, Doppelsprung", "launches you – cannon, rocket jump, double jump");
                case Thrust:
                    return Loc.Tr("drückt dich hoch oder nach vorn – Jetpack", "pushes you up or forward – jetpack");
                case Float:
                    return Loc.Tr("leichter oder schwerelos – Ballon", "lighter or weightless – balloon");
                case Glide:
                    return Loc.Tr("bremst den Fall, segelt – Schirm, Gleiter", "slows the fall, soars – umbrella, glider");
                case Parachute:
                    return Loc.Tr("öffnet sich beim Fallen von selbst, einmalig", "opens by itself when falling, single use");
                case Rocket:
                    return Loc.Tr("Raketenrucksack: Lunte zünden, abheben, lenken", "rocket pack: light the fuse, lift off, steer");
                case Rope:
                    return Loc.Tr("schießt ein kletterbares Seil – Seilkanone, Seilrolle, Anti-Seil", "shoots a climbable rope – rope cannon, rope spool, anti-rope");
                case Chain:
                    return Loc.Tr("spannt eine Kette zum Zielpunkt – Kettenwerfer", "strings a chain to the target – chain launcher");
                case Grapple:
                    return Loc.Tr("zieht dich zur Wand oder Mitspieler zu dir", "pulls you to a wall or teammates to you");
                case Platform:
                    return Loc.Tr("Wolke, Pilzbrett oder Sprungpilz zum Draufstellen", "cloud, shelf or bounce shroom to stand on");
                case Piton:
                    return Loc.Tr("schlägt einen Griff in die Wand – auch beim Klettern", "hammers a handhold into the wall – also while climbing");
                default:
                    // Unknown kinds get an empty hint rather than their raw name, unlike KindName.
                    return "";
            }
        }

        internal static string TriggerName(string on)
        {
            switch (on)
            {
                case OnPress:
                    return Loc.Tr("Klick", "Click");
                case OnCharge:
                    return Loc.Tr("Aufladen", "Charge");
                case OnHold:
                    return Loc.Tr("Klick halten", "Hold click");
                case OnToggle:
                    return Loc.Tr("Klick an/aus", "Click on/off");
                case OnJump:
                    return Loc.Tr("Sprungtaste in der Luft", "Jump key in the air");
                case OnHeld:
                    return Loc.Tr("Immer in der Hand", "Always while held");
                case OnAir:
                    return Loc.Tr("Von selbst in der Luft", "By itself in the air");
                case OnTie:
                    return Loc.Tr("Klick bindet an", "Click ties it on");
                case OnPlaced:
                    return Loc.Tr("Aufstellen wie Scout-Kanone", "Place like the Scout Cannon");
                case OnBack:
                    return Loc.Tr("Auf dem Rücken zünden", "Light it on the back");
                case OnThrown:
                    return Loc.Tr("Geworfen", "Thrown");
                case OnWall:
                    return Loc.Tr("An der Wand", "At a wall");
                default:
                    return on;
            }
        }

        internal static string DirName(string dir)
        {
            switch (dir)
            {
                case DirForward:
                    return Loc.Tr("Blick waagerecht", "Look, level");
                case DirUp:
                    return Loc.Tr("Nach oben", "Up");
                case DirBack:
                    return Loc.Tr("Rückwärts", "Backwards");
                default:
                    return Loc.Tr("Blickrichtung", "Look direction");
            }
        }

        internal static string FxName(string fx)
        {
            switch (fx)
            {
                case FxNone:
                    return Loc.Tr("Keiner", "None");
                case FxBlast:
                    return Loc.Tr("Knall", "Blast");
                case FxSmoke:
                    return Loc.Tr("Rauch", "Smoke");
                case FxFlame:
                    return Loc.Tr("Flamme", "Flame");
                case FxSparks:
                    return Loc.Tr("Funken", "Sparks");
                case FxMagic:
                    return Loc.Tr("Magie", "Magic");
                default:
                    return Loc.Tr("Automatisch", "Automatic");
            }
        }

        internal static string LoopName(string loop)
        {
            switch (loop)
            {
                case LoopNone:
                    return Loc.Tr("Still", "Silent");
                case LoopJetpack:
                    return Loc.Tr("Düse (Jetpack)", "Jet (jetpack)");
                case LoopWind:
                    return Loc.Tr("Wind (Gleiter)", "Wind (glider)");
                default:
                    return Loc.Tr("Automatisch", "Automatic");
            }
        }

        internal string Text()
        {
            string text;
            // Summary text for one ability. Placed cannons, rockets, parachutes, thrown platforms,
            // pitons and unknown kinds return early, without the trigger and limit suffix added at
            // the end.
            switch (Do)
            {
                case Launch:
                    if (Placed)
                    {
                        return Loc.Tr(
                            String.Format("Aufstellbare Kanone {0:0} m/s, Lunte {1:0.#} s", Force, Fuse),
                            String.Format("Placeable cannon {0:0} m/s, fuse {1:0.#} s", Force, Fuse));
                    }
                    // Example: the cannon preset gives "Launch 32 m/s (tumbling)", and the code
                    // after the switch then adds " · Click · 3×".
                    text = Loc.Tr(String.Format("Abschuss {0:0} m/s", Force), String.Format("Launch {0:0} m/s", Force))
                           + (Ragdoll > 0.05f ? Loc.Tr(" (Flug)", " (tumbling)") : "");
                    break;
                case Rocket:
                    return Loc.Tr(
                        String.Format("Raketenflug {0:0} · {1:0.#} s, Lunte {2:0.#} s", Force, Burn, Fuse),
                        String.Format("Rocket flight {0:0} · {1:0.#} s, fuse {2:0.#} s", Force, Burn, Fuse))
                        + (Explode ? Loc.Tr(" · explodiert", " · explodes") : "");
                case Thrust:
                    text = Loc.Tr(String.Format("Schub {0:0}", Force), String.Format("Thrust {0:0}", Force));
                    break;
                case Float:
                    text = Gravity < 0f
                        ? Loc.Tr("Schweben (steigt)", "Float (rises)")
                        : Loc.Tr("Schweben " + ItemDef.Pct(Gravity) + " Schwerkraft", "Float " + ItemDef.Pct(Gravity) + " gravity");
                    if (On == OnTie)
                    {
                        text += Loc.Tr(String.Format(", platzt nach {0:0} s", Lifetime), String.Format(", pops after {0:0} s", Lifetime));
                    }
                    break;
                case Glide:
                    // A Glide is called a glide only when Forward is above 0.5. Otherwise it is
                    // labelled a fall brake, as with the umbrella preset (Forward 0).
                    text = Forward > 0.5f ? Loc.Tr("Gleiten", "Glide") : Loc.Tr("Fallbremse", "Fall brake");
                    break;
                case Parachute:
                    return Loc.Tr("Fallschirm (öffnet sich beim Fallen)", "Parachute (opens when falling)");
                case Rope:
                    text = Anti
                        ? Loc.Tr(String.Format("Anti-Seil {0:0.#} m (steigt)", Length), String.Format("Anti-rope {0:0.#} m (rises)", Length))
                        : Loc.Tr(String.Format("Seil {0:0.#} m", Length), String.Format("Rope {0:0.#} m", Length));
                    text += Loc.Tr(String.Format(", bis {0:0} m weit", Range), String.Format(", up to {0:0} m away", Range));
                    break;
                case Chain:
                    text = Loc.Tr(
                        String.Format("Kette bis {0:0} m, {1:0}° hoch / {2:0}° runter", Range, AngleUp, AngleDown),
                        String.Format("Chain up to {0:0} m, {1:0}° up / {2:0}° down", Range, AngleUp, AngleDown));
                    break;
                case Grapple:
                    text = Loc.Tr(String.Format("Enterhaken {0:0} m, {1:0} m/s", Range, Force), String.Format("Grappling hook {0:0} m, {1:0} m/s", Range, Force))
                           + (Players ? Loc.Tr(", zieht Mitspieler", ", pulls players") : "");
                    break;
                case Platform:
                    text = SpawnName(Spawn);
                    if (On == OnThrown)
                    {
                        return text + Loc.Tr(" beim Werfen (Item ist dann weg)", " when thrown (item is used up)");
                    }
                    // Jump-off speed is shown only when Force is above 0.5, so a Platform clamped
                    // to 0 has no speed in its label.
                    if (On == OnJump && Force > 0.5f)
                    {
                        text += Loc.Tr(String.Format(", Absprung {0:0} m/s", Force), String.Format(", jump-off {0:0} m/s", Force));
                    }
                    break;
                case Piton:
                    return Loc.Tr(String.Format("Kletterhaken (Klick halten an der Wand, {0:0.#} s, auch beim Klettern)", Charge),
                        String.Format("Piton (hold click at a wall, {0:0.#} s, also while climbing)", Charge));
                default:
                    return Do;
            }
            text += " · " + TriggerName(On);
            // The uses count appears only for one-shot abilities with a positive limit, and the
            // fuel time only for other abilities with positive fuel. This matches Limited.
            // Example: the jetpack preset ends in " · 12 s".
            if (OneShot && Uses > 0)
            {
                text += Loc.Tr(String.Format(" · {0}×", Uses), String.Format(" · {0}×", Uses));
            }
            if (!OneShot && Fuel > 0f)
            {
                text += Loc.Tr(String.Format(" · {0:0.#} s", Fuel), String.Format(" · {0:0.#} s", Fuel));
            }
            return text;
        }

        /// <summary>
        /// One selectable template. Make builds a new record on every call, so changing the result
        /// does not affect the preset.
        /// </summary>
        internal sealed class Preset
        {
            internal string Key;
            internal string De;
            internal string En;
            internal Func<AbilityDef> Make;
            internal bool World;

            internal string Label
            {
                get
                {
                    // Loc.En picks the English or German label.
                    return Loc.En ? En : De;
                }
            }
        }

        // Voreinstellungen zur Auswahl.
        internal static readonly Preset[] Presets =
        {
            new Preset { Key = "cannon", De = "Kanone", En = "Cannon", Make = () => new AbilityDef { Do = Launch, On = OnPress, Force = 32f, Dir = DirLook, Lift = 0.2f, Ragdoll = 1.2f, FallProtect = 5f, Uses = 3, Cooldown = 1.5f, Fx = FxBlast } },
            new Preset { Key = "rocketjump", De = "Raketensprung", En = "Rocket jump", Make = () => new AbilityDef { Do = Launch, On = OnCharge, Charge = 1f, Force = 22f, Dir = DirForward, Lift = 0.7f, FallProtect = 3f, Cooldown = 2f, Fx = FxSmoke } },
            new Preset { Key = "doublejump", De = "Doppelsprung", En = "Double jump", Make = () => new AbilityDef { Do = Launch, On = OnJump, Force = 9f, Dir = DirUp, Lift = 0f, FallProtect = 1.5f, Cooldown = 0.8f, Stamina = 0.08f, Fx = FxMagic } },
            new Preset { Key = "jetpack", De = "Jetpack", En = "Jetpack", Make = () => new AbilityDef { Do = Thrust, On = OnJump, Force = 28f, Dir = DirUp, Lift = 0f, MaxRise = 7f, Fuel = 12f, Fx = FxFlame, Loop = LoopJetpack } },
            new Preset { Key = "balloon", De = "Ballon", En = "Balloon", Make = () => new AbilityDef { Do = Float, On = OnTie, Gravity = 0.75f, Jump = 1.3f, Lifetime = 30f, PopHeight = 100f, Uses = 1, BreakWhenEmpty = true } },
            new Preset { Key = "balloonhand", De = "Ballon in der Hand", En = "Balloon in hand", Make = () => new AbilityDef { Do = Float, On = OnHeld, Gravity = 0.45f, Jump = 1.8f, MaxRise = 3f } },
            new Preset { Key = "umbrella", De = "Schirm", En = "Umbrella", Make = () => new AbilityDef { Do = Glide, On = OnToggle, Brake = 0.75f, SideBrake = 0.5f, Forward = 0f, Loop = LoopNone } },
            new Preset { Key = "glider", De = "Gleiter", En = "Glider", Make = () => new AbilityDef { Do = Glide, On = OnAir, Brake = 0.55f, SideBrake = 0f, Forward = 10f, Stamina = 0.06f, Loop = LoopWind } },
            new Preset { Key = "parachute", De = "Fallschirm", En = "Parachute", Make = () => new AbilityDef { Do = Parachute, On = OnAir } },
            new Preset { Key = "rocketpack", De = "Raketenrucksack", En = "Rocket pack", Make = () => new AbilityDef { Do = Rocket, On = OnBack, Force = 30f, Burn = 3f, Steer = 200f, Fuse = 3f, Explode = true } },
            new Preset { Key = "placedcannon", De = "Aufstellbare Kanone", En = "Placeable cannon", Make = () => new AbilityDef { Do = Launch, On = OnPlaced, Force = 45f, Ragdoll = 1f, Fuse = 3f, UntilLanding = true, FlightGravity = 0.6f, AirControl = 6f } },
            new Preset { Key = "ropecannon", World = true, De = "Seilkanone", En = "Rope cannon", Make = () => new AbilityDef { Do = Rope, On = OnPress, Range = 30f, Length = 22.5f, Uses = 3, Cooldown = 1f } },
            new Preset { Key = "antiropecannon", World = true, De = "Anti-Seilkanone", En = "Anti-rope cannon", Make = () => new AbilityDef { Do = Rope, On = OnPress, Range = 30f, Length = 22.5f, Anti = true, Uses = 3, Cooldown = 1f } },
            new Preset { Key = "ropespool", World = true, De = "Seilrolle", En = "Rope spool", Make = () => new AbilityDef { Do = Rope, On = OnPress, Range = 4f, Length = 15f, Uses = 3, Cooldown = 1f, Fx = FxNone } },
            new Preset { Key = "chain", World = true, De = "Kettenwerfer", En = "Chain launcher", Make = () => new AbilityDef { Do = Chain, On = OnPress, Range = 50f, Uses = 3, Cooldown = 1f } },
            new Preset { Key = "hook", World = true, De = "Enterhaken", En = "Grappling hook", Make = () => new AbilityDef { Do = Grapple, On = OnPress, Range = 30f, Force = 28f, Lift = 0.15f, HookTime = 2f, Players = true, Uses = 5, Cooldown = 1f } },
            new Preset { Key = "cloud", World = true, De = "Wolkenpilz", En = "Cloud fungus", Make = () => new AbilityDef { Do = Platform, On = OnThrown, Spawn = SpawnCloud } },
            new Preset { Key = "cloudjump", World = true, De = "Wolkensprung", En = "Cloud jump", Make = () => new AbilityDef { Do = Platform, On = OnJump, Spawn = SpawnCloud, Force = 9f, Uses = 3, Cooldown = 1f } },
            new Preset { Key = "shelf", World = true, De = "Regalpilz", En = "Shelf shroom", Make = () => new AbilityDef { Do = Platform, On = OnThrown, Spawn = SpawnShelf } },
            new Preset { Key = "piton", World = true, De = "Kletterhaken", En = "Piton", Make = () => new AbilityDef { Do = Piton, On = OnWall, Charge = 2f } }
        };

        /// <summary>
        /// Returns null for an unknown key. Otherwise it returns a new preset record that has
        /// already been through Clamped.
        /// </summary>
        internal static AbilityDef FromPreset(string key)
        {
            return Presets.FirstOrDefault((Preset p) => p.Key == key)?.Make()?.Clamped();
        }

        // Bringt eine beliebige Liste in gültige Form: nur bekannte Arten, je höchstens ein Fallschirm, Kletterhaken und Wurfplattform, höchstens Max Einträge; eine leere Liste wird null.
        internal static List<AbilityDef> CleanList(List<AbilityDef> list)
        {
            // Null lists and null entries are skipped, and each remaining entry is clamped in
            // place, so the caller's objects are changed too. Entries whose kind was unknown have
            // an empty Do and are removed here.
            List<AbilityDef> clean = (list ?? new List<AbilityDef>()).Where((AbilityDef a) => a != null)
                .Select((AbilityDef a) => a.Clamped()).Where((AbilityDef a) => a.Do.Length > 0).ToList();
            // Keeps only the first parachute. The indexed Where compares positions in the same
            // list FindIndex searched. Example: [Parachute, Launch, Parachute] becomes [Parachute,
            // Launch].
            int chute = clean.FindIndex((AbilityDef a) => a.Do == Parachute);
            if (chute >= 0)
            {
                clean = clean.Where((AbilityDef a, int i) => a.Do != Parachute || i == chute).ToList();
            }
            int piton = clean.FindIndex((AbilityDef a) => a.Do == Piton);
            if (piton >= 0)
            {
                clean = clean.Where((AbilityDef a, int i) => a.Do != Piton || i == piton).ToList();
            }
            // Keeps only the first thrown Platform. Click and jump platforms are not limited to
            // one.
            int thrown = clean.FindIndex((AbilityDef a) => a.Do == Platform && a.On == OnThrown);
            if (thrown >= 0)
            {
                clean = clean.Where((AbilityDef a, int i) => a.Do != Platform || a.On != OnThrown || i == thrown).ToList();
            }
            // The length cap is applied after all duplicates are removed. Example: [Parachute,
            // Launch, Parachute, Piton, Rope, Glide] loses the second parachute and then Glide,
            // ending with four entries.
            clean = clean.Take(Max).ToList();
            // An empty result, including one from a null or fully invalid input, becomes null
            // rather than an empty list.
            return clean.Count > 0 ? clean : null;
        }
    }
}
