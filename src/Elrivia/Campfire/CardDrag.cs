/*
 * Lets a card be dragged vertically inside CharScreen's content and reports the drop to
 * CharScreen.Dropped. Init must supply the profile and the card's transform before any drag
 * starts.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Elrivia.Campfire;

// Carried on each card: drag a character up or down to put it in that slot.

internal sealed class CardDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
  private PlayerProfile _p;

  private RectTransform _rt;

  private float _grab;

  internal void Init( PlayerProfile p, RectTransform rt )
  {
    this._p = p;

    this._rt = rt;
  }

  public void OnBeginDrag( PointerEventData e )
  {
    // This is the grab offset: a pointer at local y 120 over a card anchored at 100 gives 20, so
    // OnDrag keeps the card from jumping onto the pointer.
    this._grab = this.LocalY( e ) - ( this._rt.anchoredPosition.y );

    this._rt.SetAsLastSibling();

    CanvasGroup cg = base.gameObject.AddComponent<CanvasGroup>();

    cg.alpha = 0.85f;

    // Raycasts pass through the dragged card to whatever lies beneath it.
    cg.blocksRaycasts = false;
  }

  public void OnDrag( PointerEventData e )
  {
    this._rt.anchoredPosition = new Vector2( this._rt.anchoredPosition.x, this.LocalY( e ) - this._grab );
  }

  public void OnEndDrag( PointerEventData e )
  {
    // Local y grows upward, so it is negated into a downward distance.
    CharScreen.Dropped( this._p, -( this.LocalY( e ) ) );
  }

  private float LocalY( PointerEventData e )
  {
    RectTransformUtility.ScreenPointToLocalPointInRectangle( CharScreen.CharContent, e.position, null, out Vector2 p );

    return p.y;
  }
}
