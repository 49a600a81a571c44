/*
 * Drives Game1 one frame at a time under xUnit. A single TestGame fixture is shared by every test
 * through IClassFixture. After one frame it snapshots the fields of the game and of the objects in
 * its p and n fields, and each test's constructor calls Restore to reset them. Tests then set
 * fields by reflection, hold keys through Step, and check fields or read the back buffer through
 * Frame. Pixels are compared against textures, or against text that Shows renders separately.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace PingPong.Tests
{
    /// <summary>
    /// Game1 with a real window and GraphicsDevice, stepped one Update or Draw at a time; Restore
    /// puts every field back as it was after the first frame (the title screen).
    /// </summary>
    public class TestGame : Game1
    {
        /// <summary>
        /// Includes non-public fields so that private game state can be captured and set.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Each entry holds the owning object, the field, and its value right after the first
        /// frame.
        /// </summary>
        readonly List<(object, FieldInfo, object)> start = new List<(object, FieldInfo, object)>();

        public TestGame()
        {
            // One frame runs first so the game is set up and its fields hold their title-screen
            // values before capture.
            RunOneFrame();
            // The game's fields are read from Game1, not GetType(), so TestGame's own start list
            // is not snapshotted; p and n use their runtime types.
            foreach (var o in new[] { this, Get("p"), Get("n") })
                foreach (var f in (o is Game1 ? typeof(Game1) : o.GetType()).GetFields(All))
                    start.Add((o, f, f.GetValue(o)));
        }

        /// <summary>
        /// Reference values go back as the same objects, so only what a field points at is reset,
        /// not the state inside it unless that object was also snapshotted.
        /// </summary>
        public void Restore()
        {
            foreach (var (o, f, v) in start)
                f.SetValue(o, v);
        }

        /// <summary>
        /// A null owner means the game itself, looked up on Game1. An unknown name makes GetField
        /// return null, and Get or Set then throws.
        /// </summary>
        FieldInfo Field(string name, object o) => (o == null ? typeof(Game1) : o.GetType()).GetField(name, All);
        public object Get(string name, object o = null) => Field(name, o).GetValue(o ?? this);
        public void Set(string name, object value, object o = null) => Field(name, o).SetValue(o ?? this, value);

        /// <summary>One Update with exactly these keys held.</summary>
        public void Step(params Keys[] keys)
        {
            // Hands Keyboard's non-public static SetKeys a fresh list so the next Update sees
            // exactly these keys. Step with no keys releases everything.
            typeof(Keyboard).GetMethod("SetKeys", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new List<Keys>(keys) });
            Update(new GameTime());
        }

        public Color[] Frame()
        {
            Draw(new GameTime());
            // GetBackBufferData fills rows in order, so pixel (x, y) sits at index y * 800 + x.
            var data = new Color[800 * 600];
            GraphicsDevice.GetBackBufferData(data);
            return data;
        }
    }

    public class GameTests : IClassFixture<TestGame>
    {
        readonly TestGame game;
        readonly object p, n;

        public GameTests(TestGame game)
        {
            this.game = game;
            // xUnit builds a new GameTests for each test but shares one TestGame, so each test
            // resets it first.
            game.Restore();
            // p and n are read after Restore so they are the snapshotted objects.
            p = game.Get("p");
            n = game.Get("n");
        }

        Vector2 Ball => (Vector2)game.Get("posizionePallina");
        double Direz => (double)game.Get("pallinaDirez");
        double Speed => (double)game.Get("pallinaSpeed");
        float Y(object paddle) => ((Vector2)game.Get("posizione", paddle)).Y;

        /// <summary>
        /// Clearing inizio and pausa skips the title screen and any pause. The ball's position,
        /// angle (checked against Math.Atan2 results) and speed are then placed directly.
        /// </summary>
        void Play(Vector2 ball, double direz, double speed)
        {
            game.Set("inizio", false);
            game.Set("pausa", false);
            game.Set("posizionePallina", ball);
            game.Set("pallinaDirez", direz);
            game.Set("pallinaSpeed", speed);
        }

        /// <summary>
        /// The casts truncate, so a ball at x 388.4 reads column 388.
        /// </summary>
        Color Colour(Color[] frame, Vector2 at) => frame[(int)at.Y * 800 + (int)at.X];

        Color Colour(string texture)
        {
            var data = new Color[1];
            // Reads only the top-left texel and treats that colour as what the sprite shows at the
            // sampled point.
            game.Content.Load<Texture2D>(texture).GetData(0, new Rectangle(0, 0, 1, 1), data, 0, 1);
            return data[0];
        }

        /// <summary>
        /// True when the frame shows this text where Game1 writes it: the box of the text must match,
        /// pixel for pixel, the same text drawn in SpriteFont1 over the bare field.
        /// </summary>
        bool Shows(Color[] frame, string text, float x, float y)
        {
            var font = game.Content.Load<SpriteFont>("SpriteFont1");
            var size = font.MeasureString(text);
            // Renders the expected picture offscreen: the campo texture stretched to 800 by 600,
            // with the text in black at the same spot.
            using var target = new RenderTarget2D(game.GraphicsDevice, 800, 600);
            game.GraphicsDevice.SetRenderTarget(target);
            using var batch = new SpriteBatch(game.GraphicsDevice);
            batch.Begin();
            batch.Draw(game.Content.Load<Texture2D>("campo"), new Rectangle(0, 0, 800, 600), Color.White);
            batch.DrawString(font, text, new Vector2(x, y), Color.Black);
            batch.End();
            // Switches back to the back buffer so the next Frame draws where GetBackBufferData
            // reads.
            game.GraphicsDevice.SetRenderTarget(null);
            var expected = new Color[800 * 600];
            target.GetData(expected);
            // Only the measured box of the text is compared, so drawing elsewhere does not matter.
            // For example, text at x 175 that is 200 wide checks columns 175 to 374.
            for (int row = (int)y; row < y + size.Y; row++)
                for (int col = (int)x; col < x + size.X; col++)
                    if (frame[row * 800 + col] != expected[row * 800 + col])
                        return false;
            return true;
        }

        [Fact]
        public void TitleScreenShowsTheFieldAndTheThreeLines()
        {
            Assert.Equal(800, game.GraphicsDevice.PresentationParameters.BackBufferWidth);
            Assert.Equal(600, game.GraphicsDevice.PresentationParameters.BackBufferHeight);
            Assert.True(game.Window.AllowUserResizing);
            var frame = game.Frame();
            Assert.True(Shows(frame, "Movimento : tasti direzionali ", 175f, 420f));
            Assert.True(Shows(frame, "Pausa : P", 175f, 450f));
            Assert.True(Shows(frame, "Premi Invio per giocare", 175f, 480f));
        }

        [Fact]
        public void EnterServesFromTheCentreAndDrawsThePlay()
        {
            // Enter on the title screen places the ball at 388, 300 within that same Update.
            game.Step(Keys.Enter);
            Assert.Equal(new Vector2(388f, 300f), Ball);
            // The next Update moves the ball one step of length 6 along the starting angle: x
            // changes by the cosine times 6 and y by the sine times 6.
            game.Step();
            Assert.Equal(6d, Speed);
            Assert.Equal(388f + (float)(Math.Cos(1.8849555921538759) * 6d), Ball.X, 3);
            Assert.Equal(300f + (float)(Math.Sin(1.8849555921538759) * 6d), Ball.Y, 3);
            var frame = game.Frame();
            Assert.Equal(Colour("palla"), Colour(frame, Ball));
            // Samples the paddles at x 20 and x 780 on the centre row.
            Assert.Equal(Colour("gioc1"), Colour(frame, new Vector2(20f, 300f)));
            Assert.Equal(Colour("gioc2"), Colour(frame, new Vector2(780f, 300f)));
            Assert.True(Shows(frame, "0", 370f, 520f));
            Assert.True(Shows(frame, "0", 450f, 520f));
            Assert.True(Shows(frame, "Livello : 1", 350f, 480f));
        }

        [Fact]
        public void ArrowsMoveTheLeftPaddleWithAGlideWithin60And550()
        {
            // Speed 0 keeps the ball still, so only the paddles move.
            Play(new Vector2(388f, 300f), 0d, 0d);
            for (int i = 0; i < 5; i++) game.Step(Keys.Up);
            float released = Y(p);
            Assert.True(released < 300f);
            // After release, Y of p keeps falling for a frame. Its speed field then settles below
            // 0.01 within 200 frames.
            game.Step();
            Assert.True(Y(p) < released);
            for (int i = 0; i < 200; i++) game.Step();
            Assert.True(Math.Abs((float)game.Get("speed", p)) < 0.01f);
            for (int i = 0; i < 100; i++) game.Step(Keys.Up);
            // Holding a key for 100 frames clamps Y at exactly 60 going up and 550 going down.
            Assert.Equal(60f, Y(p));
            for (int i = 0; i < 100; i++) game.Step(Keys.Down);
            Assert.Equal(550f, Y(p));
        }

        [Fact]
        public void RightPaddleFollowsTheSineOfTheBallAngleWithin60And550()
        {
            Play(new Vector2(388f, 300f), -1d, 0d);
            game.Step();
            // With angle -1, the first Update moves Y of n from 300 by sin(-0.9) times 5, about
            // -3.92. A steady negative angle drives it to 60 and a positive one to 550.
            Assert.Equal(300f + (float)(Math.Sin(-1d + 0.1f) * 5d), Y(n), 3);
            for (int i = 0; i < 200; i++) game.Step();
            Assert.Equal(60f, Y(n));
            game.Set("pallinaDirez", 1d);
            for (int i = 0; i < 200; i++) game.Step();
            Assert.Equal(550f, Y(n));
        }

        [Fact]
        public void WallsMirrorTheAngleAndAddOneToTheSpeed()
        {
            // At y 545 with angle 1 the bottom wall flips the angle to -1 and raises speed 6 to 7.
            // At y 62 the top wall mirrors this.
            Play(new Vector2(400f, 545f), 1d, 6d);
            game.Step();
            Assert.Equal(-1d, Direz);
            Assert.Equal(7d, Speed);
            Play(new Vector2(400f, 62f), -1d, 6d);
            game.Step();
            Assert.Equal(1d, Direz);
            Assert.Equal(7d, Speed);
            // A paddle hit near the wall, with its extra step, puts the ball two steps past the line.
            game.Restore();
            // Places p at y 490 so the ball, at 30, 546 and heading along pi, meets it beside the
            // wall. The speed 7.06 is 6 times 1.01 for the paddle, then plus 1 for the wall; the
            // reverse order would give 7.07.
            game.Set("posizione", new Vector2(20f, 490f), p);
            Play(new Vector2(30f, 546f), Math.PI, 6d);
            for (int i = 0; i < 3; i++) game.Step();
            Assert.True(Ball.Y < 548f);
            Assert.Equal(7.06d, Speed, 6);
        }

        [Fact]
        public void PaddlesSendTheBallAwayFromTheirCentreOnePercentFaster()
        {
            // The expected angle is Atan2 of the ball's 10-pixel offsets in y and x from the
            // paddle at 20, 300. The speed becomes 6 times 1.01, which is 6.06.
            Play(new Vector2(30f, 310f), Math.PI, 6d);
            game.Step();
            Assert.Equal((float)Math.Atan2(10d, 10d), Direz, 6);
            Assert.Equal(6.06d, Speed, 6);
            game.Restore();
            // Mirror case against the paddle at 780, 300: both offsets are -10.
            Play(new Vector2(770f, 290f), 0d, 6d);
            game.Step();
            Assert.Equal((float)Math.Atan2(-10d, -10d), Direz, 6);
            Assert.Equal(6.06d, Speed, 6);
        }

        [Fact]
        public void BallPastAnEdgeScoresForTheOtherSideAndPauses()
        {
            // At x 798 moving right at speed 9 the ball leaves the field. puntiP becomes 1, the
            // ball returns to 388, 300 at speed 6, and the game pauses.
            Play(new Vector2(798f, 300f), 0d, 9d);
            game.Step();
            Assert.Equal(1, (int)game.Get("puntiP"));
            Assert.Equal(0, (int)game.Get("puntiN"));
            Assert.Equal(new Vector2(388f, 300f), Ball);
            Assert.Equal(6d, Speed);
            Assert.True((bool)game.Get("pausa"));
            // Leaving at the left edge scores for puntiN. Unpausing lets the frame show both
            // scores as 1.
            Play(new Vector2(2f, 300f), Math.PI, 9d);
            game.Step();
            Assert.Equal(1, (int)game.Get("puntiN"));
            game.Set("pausa", false);
            var frame = game.Frame();
            Assert.True(Shows(frame, "1", 370f, 520f));
            Assert.True(Shows(frame, "1", 450f, 520f));
        }

        [Fact]
        public void PTogglesPauseOnlyOnTheFrameItGoesDown()
        {
            Play(new Vector2(388f, 300f), 0d, 6d);
            // P held across two Updates toggles pause only once. The ball stays put while paused.
            game.Step(Keys.P);
            game.Step(Keys.P);
            Assert.True((bool)game.Get("pausa"));
            Assert.Equal(new Vector2(388f, 300f), Ball);
            var frame = game.Frame();
            Assert.True(Shows(frame, "PAUSED", 370f, 300f));
            Assert.True(Shows(frame, "P = continua\nEsc = esci", 350f, 500f));
            // A score of 3 switches the paused screen to the win or the loss message.
            game.Set("puntiP", 3);
            Assert.True(Shows(game.Frame(), "HAI VINTOOOO!!!!", 350f, 220f));
            game.Set("puntiP", 0);
            game.Set("puntiN", 3);
            Assert.True(Shows(game.Frame(), "HAI PERSO...", 350f, 220f));
            // An Update without P lets the next press count again. That unpausing Update also
            // moves the ball one step of 6 along angle 0, from 388 to 394.
            game.Step();
            game.Step(Keys.P);
            Assert.False((bool)game.Get("pausa"));
            Assert.Equal(394f, Ball.X);
        }

        [Fact]
        public void EscapeClosesTheGame()
        {
            game.Step(Keys.Escape);
            // The effect of Escape is read from Game's private _shouldExit field, which must be
            // true after that Update.
            Assert.True((bool)typeof(Game).GetField("_shouldExit", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game));
        }
    }
}
