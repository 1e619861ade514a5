// Stands in for Valheim's build menu (BuildUi): the piece selection window with category tags, a search bar and one button per piece.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Builds the selection window's GameObject tree itself in Awake, with hidden piece and tag button
/// templates, and keeps the window inactive until Show. Refresh destroys the buttons it made
/// before, then reads the local player's build piece table: one tag button per category goes in a
/// column 32 units apart, and one piece button goes in for each piece of the selected category
/// whose localized name contains the trimmed, lower-cased search text, in rows of m_piecesPerRow
/// spaced m_pieceSpacing apart. Typing in the search field refreshes as well. A click calls
/// SelectCategory or SelectPiece, which changes the table or the player and refreshes again.
/// </summary>
public class BuildUi : MonoBehaviour
{
    public GameObject m_selectionWindow;
    public RectTransform m_pieceListRoot;
    public RectTransform m_tagListRoot;
    public TMP_InputField m_searchField;
    public GameObject m_pieceButtonPrefab;
    public GameObject m_tagButtonPrefab;
    public float m_pieceSpacing = 64f;
    public int m_piecesPerRow = 13;

    private readonly List<BuildUiPieceButton> m_pieceButtons = new List<BuildUiPieceButton>();
    private readonly List<BuildUiTagButton> m_tagButtons = new List<BuildUiTagButton>();

    public void Awake()
    {
        m_selectionWindow = GuiKit.Go(transform, "bar/SelectionWindow");
        Transform win = m_selectionWindow.transform;
        GuiKit.Image(win, "Background");
        GuiKit.Image(win, "TabContainer/TabBorder");
        GuiKit.Node(win, "TabContainer/Tabs");
        Transform view = GuiKit.Node(win, "Main View/Root/Piece List Container/Piece List View");
        view.gameObject.AddComponent<Image>();
        Scrollbar bar = GuiKit.Add<Scrollbar>(view, "Scrollbar Vertical");
        bar.gameObject.AddComponent<Image>();
        bar.handleRect = GuiKit.Node(bar.transform, "Sliding Area/Handle");
        bar.handleRect.gameObject.AddComponent<Image>();
        m_pieceListRoot = GuiKit.Node(view, "Viewport/Content");
        Transform tags = GuiKit.Node(win, "Main View/Root/TagList");
        GuiKit.Image(tags, "Scroll View");
        m_tagListRoot = GuiKit.Node(tags, "Scroll View/Viewport/Content");
        Transform search = GuiKit.Node(tags, "LayoutGroup/SearchBar");
        search.gameObject.AddComponent<Image>();
        m_searchField = search.gameObject.AddComponent<TMP_InputField>();
        m_searchField.textComponent = GuiKit.Text(search, "Text Area/Text");
        GuiKit.Text(search, "Text Area/Placeholder", "$hud_search");
        m_searchField.onValueChanged.AddListener(_ => Refresh());

        m_pieceButtonPrefab = GuiKit.Go(win, "PieceButtonTemplate");
        m_pieceButtonPrefab.AddComponent<Image>();
        m_pieceButtonPrefab.AddComponent<Button>();
        m_pieceButtonPrefab.AddComponent<BuildUiPieceButton>();
        GuiKit.Image(m_pieceButtonPrefab.transform, "Piece Icon");
        GuiKit.Image(m_pieceButtonPrefab.transform, "Selected");
        m_pieceButtonPrefab.SetActive(false);
        m_tagButtonPrefab = GuiKit.Go(win, "TagButtonTemplate");
        m_tagButtonPrefab.AddComponent<Image>();
        m_tagButtonPrefab.AddComponent<Button>();
        m_tagButtonPrefab.AddComponent<BuildUiTagButton>();
        GuiKit.Image(m_tagButtonPrefab.transform, "Selected");
        GuiKit.Text(m_tagButtonPrefab.transform, "Text");
        m_tagButtonPrefab.SetActive(false);
        GuiKit.Image(transform, "FavoritesDropdown");
        m_selectionWindow.SetActive(false);
    }

    public bool IsVisible() => m_selectionWindow.activeSelf;

    public void Show()
    {
        m_selectionWindow.SetActive(true);
        Refresh();
    }

    public void Hide() => m_selectionWindow.SetActive(false);

    /// <summary>Rebuilds the tag and piece buttons from the local player's build pieces, filtered by the search text.</summary>
    public void Refresh()
    {
        foreach (BuildUiPieceButton b in m_pieceButtons) if (b != null) Destroy(b.gameObject);
        foreach (BuildUiTagButton b in m_tagButtons) if (b != null) Destroy(b.gameObject);
        m_pieceButtons.Clear();
        m_tagButtons.Clear();
        Player player = Player.m_localPlayer;
        PieceTable table = player != null ? player.GetBuildPieces() : null;
        if (table == null) return;
        for (int i = 0; i < table.m_categories.Count; i++)
        {
            Piece.PieceCategory category = table.m_categories[i];
            GameObject go = Instantiate(m_tagButtonPrefab, m_tagListRoot);
            go.SetActive(true);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(0f, -i * 32f);
            BuildUiTagButton tag = go.GetComponent<BuildUiTagButton>();
            tag.Setup(this, category, i < table.m_categoryLabels.Count ? table.m_categoryLabels[i] : category.ToString(), category == table.GetSelectedCategory());
            m_tagButtons.Add(tag);
        }
        string query = m_searchField.text.Trim().ToLowerInvariant();
        List<Piece> pieces = table.GetPiecesInSelectedCategory();
        int n = 0;
        foreach (Piece piece in pieces)
        {
            if (query.Length > 0 && !Localization.instance.Localize(piece.m_name).ToLowerInvariant().Contains(query)) continue;
            GameObject go = Instantiate(m_pieceButtonPrefab, m_pieceListRoot);
            go.SetActive(true);
            go.name = piece.name;
            ((RectTransform)go.transform).anchoredPosition = new Vector2(n % m_piecesPerRow * m_pieceSpacing, -(n / m_piecesPerRow) * m_pieceSpacing);
            BuildUiPieceButton b = go.GetComponent<BuildUiPieceButton>();
            b.Setup(this, piece, piece == player.GetSelectedPiece());
            m_pieceButtons.Add(b);
            n++;
        }
    }

    internal void SelectCategory(Piece.PieceCategory category)
    {
        PieceTable table = Player.m_localPlayer != null ? Player.m_localPlayer.GetBuildPieces() : null;
        if (table == null) return;
        table.SetCategory(category);
        Refresh();
    }

    internal void SelectPiece(Piece piece)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        player.SetSelectedPiece(piece);
        Refresh();
    }
}

public class BuildUiPieceButton : MonoBehaviour
{
    public Image m_icon;
    public GameObject m_selected;
    private Piece m_piece;
    private BuildUi m_owner;

    public Piece Piece => m_piece;

    internal void Setup(BuildUi owner, Piece piece, bool selected)
    {
        m_owner = owner;
        m_piece = piece;
        m_icon = transform.Find("Piece Icon").GetComponent<Image>();
        m_icon.sprite = piece.m_icon;
        m_selected = transform.Find("Selected").gameObject;
        m_selected.SetActive(selected);
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public void OnClick() => m_owner.SelectPiece(m_piece);
}

public class BuildUiTagButton : MonoBehaviour
{
    public TMP_Text m_text;
    public GameObject m_selected;
    private Piece.PieceCategory m_category;
    private BuildUi m_owner;

    public Piece.PieceCategory Category => m_category;

    internal void Setup(BuildUi owner, Piece.PieceCategory category, string label, bool selected)
    {
        m_owner = owner;
        m_category = category;
        m_text = GetComponentInChildren<TMP_Text>(true);
        m_text.text = Localization.instance.Localize(label);
        m_selected = transform.Find("Selected").gameObject;
        m_selected.SetActive(selected);
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public void OnClick() => m_owner.SelectCategory(m_category);
}
