/*
 * Builds two small white sprites in code, a cloud and a triangle, each once, cached until Unload
 * destroys their textures and sprites. Both compute a distance per pixel that is negative inside
 * the shape and set alpha to 0.5 minus it, clamped to 0–1. Pixels more than half a pixel inside
 * are opaque, those more than half a pixel outside are clear, and those between give the soft
 * edge.
 */
using UnityEngine;

namespace Elrivia.Campfire;

// icon glyphs drawn in code so a shared atlas can't replace them

internal static class Glyphs
{
  private static Sprite _cloud;

  private static Sprite _triangle;

  internal static Sprite Cloud
  {
    get
    {
      if ( _cloud != null )
      {
        return _cloud;
      }

      Texture2D t = new( 64, 64, TextureFormat.RGBA32, false );

      t.filterMode = FilterMode.Bilinear;

      // Each bump is a circle, with x and y as the centre and z as the radius, so distance minus z
      // is below zero inside it.
      Vector3[] bumps = [ new( 22, 26, 12 ), new( 36, 33, 15 ), new( 47, 25, 11 ) ];

      for ( int y = 0; y < 64; y++ )
      {
        for ( int x = 0; x < 64; x++ )
        {
          float d = float.MaxValue;

          foreach ( Vector3 c in bumps )
          {
            d = Mathf.Min( d, Vector2.Distance( new Vector2( x + 0.5f, y + 0.5f ), c ) - c.z );
          }

          // A filled rectangle under the bumps makes the cloud's lower body solid.
          if ( y >= 14 && y <= 26 && x >= 22 && x <= 47 )
          {
            d = Mathf.Min( d, -1f );
          }

          // Everything below row 14 is cut away, giving the cloud a flat base.
          if ( y < 14 )
          {
            // At row 10 the distance is at least 4, so alpha is 0.
            d = Mathf.Max( d, 14 - y );
          }

          t.SetPixel( x, y, new Color( 1f, 1f, 1f, Mathf.Clamp01( 0.5f - d ) ) );
        }
      }

      t.Apply();

      return _cloud = Sprite.Create( t, new Rect( 0, 0, 64, 64 ), new Vector2( 0.5f, 0.5f ) );
    }
  }

  internal static Sprite Triangle
  {
    get
    {
      if ( _triangle != null )
      {
        return _triangle;
      }

      Texture2D t = new( 32, 32, TextureFormat.RGBA32, false );

      t.filterMode = FilterMode.Bilinear;

      Vector2 a = new( 16f, 27f ), b = new( 4f, 6f ), c = new( 28f, 6f );

      for ( int y = 0; y < 32; y++ )
      {
        for ( int x = 0; x < 32; x++ )
        {
          Vector2 p = new( x + 0.5f, y + 0.5f );

          // Inside the triangle all three edge distances are negative, so their maximum is minus
          // the distance to the nearest edge. Beyond any edge the result turns positive.
          float d = Mathf.Max( Edge( p, a, b ), Mathf.Max( Edge( p, b, c ), Edge( p, c, a ) ) );

          t.SetPixel( x, y, new Color( 1f, 1f, 1f, Mathf.Clamp01( 0.5f - d ) ) );
        }
      }

      t.Apply();

      return _triangle = Sprite.Create( t, new Rect( 0, 0, 32, 32 ), new Vector2( 0.5f, 0.5f ) );
    }
  }

  internal static void Unload()
  {
    foreach ( Sprite s in new[] { _cloud, _triangle } )
    {
      if ( s != null )
      {
        Object.Destroy( s.texture );

        Object.Destroy( s );
      }
    }

    // Reset so the next read rebuilds the sprite.
    _triangle = null;

    _cloud = null;
  }

  private static float Edge( Vector2 p, Vector2 from, Vector2 to )
  {
    Vector2 n = ( to - from ).normalized;

    // Rotated clockwise from the edge direction. For these counterclockwise corners it points
    // outward, so points inside give negative values.
    Vector2 inner = new( n.y, -n.x );

    return Vector2.Dot( p - from, inner );
  }
}
