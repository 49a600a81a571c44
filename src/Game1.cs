/*
 * Runs a pong match on an 800×600 field where the arrow keys drive the left paddle p and the right
 * paddle n follows the ball's heading. Update moves the ball by pallinaSpeed along the angle
 * pallinaDirez, bounces it off the paddles and the top and bottom limits, and scores a point when
 * it crosses either side. Draw shows a start screen until Enter is pressed, then the field,
 * sprites and scores, or a pause screen. Each frame, Update runs paddle collisions, key input,
 * ball movement, wall bounces, paddle moves, clamping and scoring in that order, all on the shared
 * ball and paddle fields.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PingPong
{
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        Texture2D pallina;
        Texture2D bg;
        player p;
        player n;
        /// <summary>
        /// Ball position, used as its centre for collisions; the ball starts here and is put back
        /// here after each point.
        /// </summary>
        Vector2 posizionePallina = new Vector2(388f, 300f);
        public double pallinaSpeed = 0d;
        /// <summary>
        /// Ball heading in radians. X changes by cos and Y by sin, so a positive sine means the
        /// ball is moving down the screen.
        /// </summary>
        public double pallinaDirez = 0d;
        float pallinaAngolo = 0f;
        int size = 1;
        KeyboardState tastiera = default(KeyboardState);
        /// <summary>
        /// Keyboard state from the previous frame, so a held P toggles pause only once.
        /// </summary>
        KeyboardState tastiera2 = default(KeyboardState);
        Random random = new Random();
        /// <summary>
        /// True while the start screen is shown; Enter clears it and nothing moves before then.
        /// </summary>
        bool inizio = true;
        int level = 1;
        int puntiN = 0;
        int puntiP = 0;
        string m = "";
        /// <summary>
        /// While true, Update moves nothing. It is set after every point, so play resumes only when
        /// P is pressed.
        /// </summary>
        bool pausa = false;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            Window.AllowUserResizing = true;
        }

        protected override void Initialize()
        {
            graphics.PreferredBackBufferWidth = 800;
            graphics.PreferredBackBufferHeight = 600;
            graphics.IsFullScreen = false;
            graphics.ApplyChanges();
            p = new player();
            n = new player();
            base.Initialize();
        }

        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            p.texture = Content.Load<Texture2D>("gioc1");
            // With the origin at the texture centre, posizione is the paddle's centre both when
            // drawn and in the collision rectangles.
            p.origin = new Vector2(p.texture.Width / 2, p.texture.Height / 2);
            p.posizione = new Vector2(20f, 300f);
            n.texture = Content.Load<Texture2D>("gioc2");
            n.origin = new Vector2(n.texture.Width / 2, n.texture.Height / 2);
            n.posizione = new Vector2(780f, 300f);
            bg = Content.Load<Texture2D>("campo");
            pallina = Content.Load<Texture2D>("palla");
            pallinaDirez = (float)(random.NextDouble() * Math.PI * 2);
            pallinaDirez = 1.8849555921538759;
            pallinaSpeed = 6d;
        }

        protected override void UnloadContent()
        {
        }

        private void notboundPall()
        {
            // Only a ball heading into the wall is turned, so one still past the line after a bounce
            // is not turned back again.
            if (posizionePallina.Y >= 548f && Math.Sin(pallinaDirez) > 0)
            {
                // Negating the angle mirrors the heading across the horizontal: the sine changes
                // sign and the cosine does not, so the ball keeps its horizontal travel. Each wall
                // bounce also adds 1 to the speed.
                pallinaDirez = -pallinaDirez;
                pallinaSpeed++;
            }
            if (posizionePallina.Y <= 58f && Math.Sin(pallinaDirez) < 0)
            {
                pallinaDirez = -pallinaDirez;
                pallinaSpeed++;
            }
        }

        private void notoutbound(player oggetto)
        {
            // Keeps a paddle centre between Y 60 and 550. player is a class, so the clamp changes
            // the caller's paddle.
            if (oggetto.posizione.Y >= 550f)
            {
                oggetto.posizione.Y = 550f;
            }
            if (oggetto.posizione.Y <= 60f)
            {
                oggetto.posizione.Y = 60f;
            }
        }

        private void outbound()
        {
            // Crossing the right edge scores for p and crossing the left edge scores for n. Either
            // way the ball goes back to the centre with a new random heading in [0, 2π) and speed
            // 6, and the game pauses.
            if (posizionePallina.X >= 800f)
            {
                posizionePallina = new Vector2(388f, 300f);
                puntiP++;
                pallinaDirez = (float)(random.NextDouble() * Math.PI * 2);
                pausa = true;
                pallinaSpeed = 6d;
            }
            if (posizionePallina.X <= 0f)
            {
                posizionePallina = new Vector2(388f, 300f);
                puntiN++;
                pallinaDirez = (float)(random.NextDouble() * Math.PI * 2);
                pausa = true;
                pallinaSpeed = 6d;
            }
        }

        private Rectangle GetPallinaRectangle()
        {
            return GetPallinaRectangle(0, 0, 0, 0);
        }

        private Rectangle GetPallinaRectangle(int dx, int dy, int dw, int dh)
        {
            // With the default zero offsets and size 1, this gives a rectangle at the ball
            // position with the texture's own size.
            return new Rectangle((int)posizionePallina.X + dx, (int)posizionePallina.Y + dy, pallina.Width * (size + dw), pallina.Height * (size + dh));
        }

        protected override void Update(GameTime gameTime)
        {
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed || Keyboard.GetState().IsKeyDown(Keys.Escape))
                this.Exit();

            tastiera = Keyboard.GetState();

            if (inizio)
            {
                if (tastiera.IsKeyDown(Keys.Enter))
                    inizio = false;
            }
            else
            {
                // Toggles only on the frame P goes down, using last frame's state in tastiera2.
                if (tastiera.IsKeyDown(Keys.P) && tastiera2.IsKeyUp(Keys.P))
                {
                    pausa = !pausa;
                }

                if (!pausa)
                {
                    // Each rectangle is centred on its object's position, matching the centre
                    // origins used in drawing.
                    Rectangle rettP = new Rectangle((int)(p.posizione.X - p.texture.Width / 2), (int)(p.posizione.Y - p.texture.Height / 2), p.texture.Width, p.texture.Height);
                    Rectangle rettN = new Rectangle((int)(n.posizione.X - n.texture.Width / 2), (int)(n.posizione.Y - n.texture.Height / 2), n.texture.Width, n.texture.Height);
                    Rectangle rettPallina = new Rectangle((int)(posizionePallina.X - pallina.Width / 2), (int)(posizionePallina.Y - pallina.Height / 2), pallina.Width, pallina.Height);

                    if (rettP.Intersects(rettPallina))
                    {
                        // The new heading points from the paddle centre to the ball centre, so
                        // hits farther from the middle send the ball off more steeply. Example:
                        // ball (30, 320) and paddle (20, 300) give atan2(20, 10) ≈ 1.107 rad,
                        // heading right and down. The extra step right away helps carry the ball
                        // out of the paddle.
                        pallinaDirez = (float)Math.Atan2(posizionePallina.Y - p.posizione.Y, posizionePallina.X - p.posizione.X);
                        pallinaSpeed *= 1.01;
                        posizionePallina.X += (float)(Math.Cos(pallinaDirez) * pallinaSpeed);
                        posizionePallina.Y += (float)(Math.Sin(pallinaDirez) * pallinaSpeed);
                    }

                    if (rettN.Intersects(rettPallina))
                    {
                        pallinaDirez = (float)Math.Atan2(posizionePallina.Y - n.posizione.Y, posizionePallina.X - n.posizione.X);
                        pallinaSpeed *= 1.01;
                        posizionePallina.X += (float)(Math.Cos(pallinaDirez) * pallinaSpeed);
                        posizionePallina.Y += (float)(Math.Sin(pallinaDirez) * pallinaSpeed);
                    }

                    // Up subtracts from the speed because screen Y grows downward. Holding a key
                    // with the 0.92 damping below settles the speed near ±10.35.
                    if (tastiera.IsKeyDown(Keys.Up))
                    {
                        if (p.speed < 10f)
                        {
                            p.speed -= 0.9f;
                        }
                    }

                    if (tastiera.IsKeyDown(Keys.Down))
                    {
                        if (p.speed > -101f)
                        {
                            p.speed += 0.9f;
                        }
                    }

                    // The ball's normal move for this frame, made after any paddle nudge.
                    posizionePallina.X += (float)(Math.Cos(pallinaDirez) * pallinaSpeed);
                    posizionePallina.Y += (float)(Math.Sin(pallinaDirez) * pallinaSpeed);

                    if (pallinaAngolo > MathHelper.Pi)
                    {
                        pallinaAngolo -= MathHelper.Pi;
                    }

                    // The wall check comes after the move, so the ball may pass a limit by up to
                    // one step before it turns.
                    notboundPall();

                    // n moves up to 5 pixels a frame in the direction of the ball's vertical
                    // travel, without reading the ball's position.
                    n.posizione.Y += (float)(Math.Sin(pallinaDirez + 0.1f) * 5d);
                    p.posizione.Y += p.speed;
                    p.speed *= 0.92f;
                    n.speed *= 0.15f;

                    notoutbound(p);
                    notoutbound(n);
                    // Scoring runs last, after the ball's final move this frame.
                    outbound();
                }
            }

            tastiera2 = tastiera;
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            spriteBatch.Begin();
            GraphicsDevice.Clear(Color.White);

            spriteBatch.Draw(bg, new Rectangle(0, 0, 800, 600), Color.White);

            if (inizio)
            {
                spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "Movimento : tasti direzionali ", new Vector2(175f, 420f), Color.Black);
                spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "Pausa : P", new Vector2(175f, 450f), Color.Black);
                spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "Premi Invio per giocare", new Vector2(175f, 480f), Color.Black);
            }
            else
            {
                // The win or loss message appears when a score is exactly 3.
                if (puntiP == 3)
                {
                    spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "HAI VINTOOOO!!!!\n\n\nEsc per uscire", new Vector2(350f, 220f), Color.Black);
                }
                else if (puntiN == 3)
                {
                    spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "HAI PERSO...\n\n\nEsc per uscire", new Vector2(350f, 220f), Color.Black);
                }

                if (!pausa)
                {
                    spriteBatch.Draw(bg, new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.White);
                    spriteBatch.Draw(pallina, GetPallinaRectangle(), null, Color.White, pallinaAngolo, new Vector2(8f, 8f), SpriteEffects.None, 0f);
                    DrawObject(p);
                    DrawObject(n);
                    // n's score is drawn on the right and p's on the left, matching their paddle
                    // sides.
                    m = puntiN.ToString();
                    spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), m, new Vector2(450f, 520f), Color.Black);
                    m = puntiP.ToString();
                    spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), m, new Vector2(370f, 520f), Color.Black);
                    m = level.ToString();
                    spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "Livello : " + m, new Vector2(350f, 480f), Color.Black);
                }
                else
                {
                    spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "PAUSED", new Vector2(370f, 300f), Color.Black);
                    spriteBatch.DrawString(Content.Load<SpriteFont>("SpriteFont1"), "P = continua\nEsc = esci", new Vector2(350f, 500f), Color.Black);
                }
            }

            spriteBatch.End();
            base.Draw(gameTime);
        }

        private void DrawObject(player todraw)
        {
            // Because the origin is the texture centre, the destination rectangle's corner lands
            // on posizione and the sprite is centred there.
            Rectangle rett = new Rectangle((int)todraw.posizione.X, (int)todraw.posizione.Y, todraw.texture.Width, todraw.texture.Height);
            spriteBatch.Draw(todraw.texture, rett, null, todraw.colore, todraw.rotazione, todraw.origin, SpriteEffects.None, 1f);
        }
    }
}
