/*
 * Holds one paddle's texture, centre position, sprite origin, rotation, tint and vertical speed,
 * all read and changed directly by Game1.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PingPong
{
    class player
    {
        public Texture2D texture = null;
        public Vector2 posizione = Vector2.Zero;
        public Vector2 origin = Vector2.Zero;
        public float rotazione = 0f;
        public float alpha = 1f;
        public float speed = 0f;
        public Color colore = Color.White;
    }
}
