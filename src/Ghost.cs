/*
 * Records a player's run one frame at a time into a compact byte stream, and plays a stored stream
 * back as a sprite with hair. RecordFrame appends to Recording, and PlayFrame reads Replay through
 * the cursor i. Each frame starts with one header byte, followed by optional bytes in a fixed
 * order: X acceleration, Y acceleration, RGB, animation name, then scale. Playback adds the
 * decoded accelerations twice to rebuild the position. Because of that, playback must start where
 * recording started and must be called once per recorded frame.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.Zallerix;

public class Ghost : Entity {
    public PlayerSprite Sprite;
    public PlayerHair Hair;
    /// <summary>
    /// Starts at (1,1), so the first frame writes scale bytes only if the player's scale is
    /// something else.
    /// </summary>
    Vector2 lastScale = new Vector2(1, 1);
    static Color UsedHairColor = new(68, 174, 246);
    /// <summary>
    /// Recording and Replay are separate buffers, so a new run can be recorded while an older one
    /// plays.
    /// </summary>
    public List<byte> Recording = [];
    public byte[] Replay = [];
    /// <summary>
    /// Read cursor into Replay; PlayFrame moves it past every byte it consumes.
    /// </summary>
    int i;
    public Vector2 lastPosition;
    Vector2 lastSpeed;
    string lastAnimation;
    /// <summary>
    /// Playback velocity, built up from decoded accelerations; RecordFrame's local speed shadows it
    /// and never touches it.
    /// </summary>
    Vector2 speed;

    public Ghost() {
        Sprite = new PlayerSprite(PlayerSpriteMode.Playback);
        Add(Hair = new PlayerHair(Sprite));
        Add(Sprite);
        Collider = new Hitbox(8, 4, -4, -4);
        Depth = 9008;

        // Runs the hair's per-frame step ten times before the ghost is first drawn.
        for (int i = 0; i < 10; i++)
            Hair.AfterUpdate();
        // Stays hidden until TimerFlag sets Visible once a run starts.
        Visible = false;
    }

    public void RecordFrame(Player player) {
        // Velocity is the position change since the last frame, and acc is the change in that
        // velocity.
        Vector2 speed = player.Position - lastPosition;
        Vector2 acc = speed - lastSpeed;
        // Facing is folded into the sign of the X scale, so a left-facing player records X scale
        // -1.
        Vector2 scale = player.Sprite.Scale * new Vector2((int) player.Facing, 1f);
        string animation = player.Sprite.CurrentAnimationID;
        Color hairColor = player.Hair.Color;

        int header = 0;
        // Header bits 7-6 hold the X acceleration code, bits 5-4 the Y code, bits 3-2 the hair
        // code, bit 1 "animation changed" and bit 0 "scale changed". An acceleration of -1, 0 or 1
        // is stored inline as 1, 2 or 3 (the int cast truncates toward zero). Code 0 means a whole
        // byte follows.
        header |= (Math.Abs(acc.X) <= 1 ? (int)acc.X + 2 : 0) << 6;
        header |= (Math.Abs(acc.Y) <= 1 ? (int)acc.Y + 2 : 0) << 4;
        header |= ((hairColor == UsedHairColor ? 0 : hairColor == Player.NormalHairColor ? 1 : hairColor == Color.White ? 2 : 3) << 2);
        header |= ((animation != lastAnimation ? 1 : 0) << 1);
        header |= ((scale != lastScale ? 1 : 0) << 0);
        Recording.Add((byte)header);
        if(Math.Abs(acc.X) > 1)
            Recording.Add((byte)(acc.X + 128));
        if(Math.Abs(acc.Y) > 1)
            Recording.Add((byte)(acc.Y + 128));

        // Hair code 3 means none of the three known colors matched, so the raw RGB bytes follow.
        if ((header & 0x0C) == 0x0C) {
            Recording.Add(hairColor.R);
            Recording.Add(hairColor.G);
            Recording.Add(hairColor.B);
        }
        if ((header & 0x02) == 0x02) {
            // The animation ID is written one byte per char and ends with a zero byte, which
            // PlayFrame scans for.
            foreach (char el in animation) {
                Recording.Add((byte) el);
            }
            Recording.Add(0x00);
        }
        if ((header & 0x01) == 0x01) {
            // Scale is stored as (s + 2) * 64, so -1 becomes 64 and 1 becomes 192; PlayFrame
            // divides by 64 and subtracts 2.
            Recording.Add((byte) ((scale.X + 2) * 64));
            Recording.Add((byte) ((scale.Y + 2) * 64));
        }

        // Kept as the baseline for the next frame's differences.
        lastPosition = player.Position;
        lastSpeed = speed;
        lastScale = scale;
        lastAnimation = animation;
    }

    /// <summary>
    /// Plays the next recorded frame of Replay, the inverse of RecordFrame; past its end the ghost
    /// stays where it is.
    /// </summary>
    public void PlayFrame() {
        if (i >= Replay.Length)
            return;
        int header = Replay[i++];
        int accX = (header >> 6) & 3, accY = (header >> 4) & 3;
        // Code 0 consumes the next byte as a biased acceleration; any other code is shifted back
        // to -1..1.
        speed.X += accX == 0 ? Replay[i++] - 128 : accX - 2;
        speed.Y += accY == 0 ? Replay[i++] - 128 : accY - 2;
        Position += speed;

        int hairColor = (header >> 2) & 3;
        // The three RGB bytes are consumed only for hair code 3, in the same order they were
        // written.
        Hair.Color = hairColor == 0 ? UsedHairColor : hairColor == 1 ? Player.NormalHairColor : hairColor == 2 ? Color.White
            : new Color(Replay[i++], Replay[i++], Replay[i++]);
        if ((header & 0x02) == 0x02) {
            string animation = "";
            while (Replay[i] != 0)
                animation += (char) Replay[i++];
            i++;
            Sprite.Play(animation);
        }
        if ((header & 0x01) == 0x01) {
            Sprite.Scale = new Vector2(Replay[i] / 64f - 2, Replay[i + 1] / 64f - 2);
            i += 2;
        }
    }

    public override void Update() {
        base.Update();
        // While shown, the ghost leaves a trail image every 0.1 s, one depth layer behind itself.
        if (Visible && Scene != null && Scene.OnInterval(0.1f)) {
            TrailManager.Add(Position, Sprite, Hair, Sprite.Scale, Hair.Color, base.Depth + 1);
        }
    }
}
