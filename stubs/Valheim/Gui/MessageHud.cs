// Stands in for Valheim's MessageHud: the top-left message log, the centre message, the biome banner and the unlock cards.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }

    private class MsgData
    {
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    private class UnlockMsg
    {
        public Sprite m_icon;
        public string m_topic;
        public string m_description;
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public Image m_messageIcon;
    public TMP_Text m_messageCenterText;
    public GameObject m_unlockMsgPrefab;
    public GameObject m_biomeFoundPrefab;
    public GameObject m_biomeFoundStinger;
    public int m_maxUnlockMsgSpace = 110;
    public int m_maxUnlockMessages = 4;
    public int m_maxLogMessages = 50;
    public float m_unlockMsgDuration = 4f;
    public float m_messageDuration = 4f;

    private readonly Queue<MsgData> m_msgQeue = new Queue<MsgData>();
    private MsgData m_currentMsg;
    private float m_msgQueueTimer = -1f;
    private float m_centerTimer = -1f;
    private readonly List<GameObject> m_unlockMessages = new List<GameObject>();
    private readonly Queue<UnlockMsg> m_unlockMsgQueue = new Queue<UnlockMsg>();
    private readonly List<string> m_messageLog = new List<string>();
    private GameObject m_biomeMsgInstance;
    private float m_biomeTimer = -1f;

    public void Awake()
    {
        instance = this;
        Transform t = transform;
        m_messageText = GuiKit.Text(t, "TopLeftMessage");
        m_messageIcon = GuiKit.Image(t, "TopLeftMessage/Icon");
        m_messageCenterText = GuiKit.Text(t, "CenterMessage");
        m_messageText.gameObject.SetActive(false);
        m_messageCenterText.gameObject.SetActive(false);
        m_unlockMsgPrefab = GuiKit.Go(t, "UnlockMessage");
        GuiKit.Image(m_unlockMsgPrefab.transform, "bkg");
        GuiKit.Image(m_unlockMsgPrefab.transform, "UnlockIcon");
        GuiKit.Text(m_unlockMsgPrefab.transform, "UnlockTitle");
        GuiKit.Text(m_unlockMsgPrefab.transform, "UnlockDescription");
        m_unlockMsgPrefab.SetActive(false);
        m_biomeFoundPrefab = GuiKit.Go(t, "BiomeFound");
        GuiKit.Text(m_biomeFoundPrefab.transform, "Title");
        m_biomeFoundPrefab.SetActive(false);
        m_biomeFoundStinger = GuiKit.Go(t, "BiomeFoundStinger");
        m_biomeFoundStinger.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showDespiteHiddenHUD = false, bool log = true)
    {
        if (Hud.IsUserHidden() && !showDespiteHiddenHUD) return;
        text = Localization.instance.Localize(text);
        if (type == MessageType.TopLeft)
        {
            MsgData msg = new MsgData { m_icon = icon, m_text = text, m_amount = amount };
            m_msgQeue.Enqueue(msg);
            if (log) AddLog(text);
        }
        else
        {
            m_messageCenterText.text = text;
            m_messageCenterText.gameObject.SetActive(true);
            m_centerTimer = 0f;
        }
    }

    private void AddLog(string logText)
    {
        m_messageLog.Add(logText);
        while (m_messageLog.Count > m_maxLogMessages) m_messageLog.RemoveAt(0);
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        if (m_biomeMsgInstance != null) Object.Destroy(m_biomeMsgInstance);
        m_biomeMsgInstance = Object.Instantiate(m_biomeFoundPrefab, transform);
        m_biomeMsgInstance.SetActive(true);
        m_biomeMsgInstance.transform.Find("Title").GetComponent<TMP_Text>().text = Localization.instance.Localize(text);
        if (playStinger) m_biomeFoundStinger.SetActive(true);
        m_biomeTimer = 0f;
    }

    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMsgQueue.Enqueue(new UnlockMsg
        {
            m_icon = icon,
            m_topic = Localization.instance.Localize(topic),
            m_description = Localization.instance.Localize(description)
        });
        AddLog(topic + ": " + description);
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        UpdateMessage(dt);
        UpdateUnlockMsg(dt);
        UpdateBiomeFound(dt);
    }

    private void UpdateMessage(float dt)
    {
        if (m_centerTimer >= 0f)
        {
            m_centerTimer += dt;
            if (m_centerTimer > m_messageDuration)
            {
                m_messageCenterText.gameObject.SetActive(false);
                m_centerTimer = -1f;
            }
        }
        if (m_msgQueueTimer >= 0f)
        {
            m_msgQueueTimer += dt;
            if (m_msgQueueTimer < m_messageDuration) return;
            m_msgQueueTimer = -1f;
            m_currentMsg = null;
            m_messageText.gameObject.SetActive(false);
        }
        if (m_msgQeue.Count == 0) return;
        m_currentMsg = m_msgQeue.Dequeue();
        m_messageText.text = m_currentMsg.m_amount > 0 ? m_currentMsg.m_text + " x" + m_currentMsg.m_amount : m_currentMsg.m_text;
        m_messageIcon.sprite = m_currentMsg.m_icon;
        m_messageIcon.enabled = m_currentMsg.m_icon != null;
        m_messageText.gameObject.SetActive(true);
        m_msgQueueTimer = 0f;
    }

    private void UpdateUnlockMsg(float dt)
    {
        for (int i = m_unlockMessages.Count - 1; i >= 0; i--)
        {
            GameObject go = m_unlockMessages[i];
            if (go == null) { m_unlockMessages.RemoveAt(i); continue; }
            UnlockTimer timer = go.GetComponent<UnlockTimer>();
            timer.m_time += dt;
            if (timer.m_time > m_unlockMsgDuration)
            {
                Object.Destroy(go);
                m_unlockMessages.RemoveAt(i);
            }
        }
        if (m_unlockMsgQueue.Count == 0 || m_unlockMessages.Count >= m_maxUnlockMessages) return;
        UnlockMsg msg = m_unlockMsgQueue.Dequeue();
        GameObject card = Object.Instantiate(m_unlockMsgPrefab, transform);
        card.SetActive(true);
        card.AddComponent<UnlockTimer>();
        ((RectTransform)card.transform).anchoredPosition = new Vector2(0f, -m_unlockMessages.Count * m_maxUnlockMsgSpace);
        card.transform.Find("UnlockIcon").GetComponent<Image>().sprite = msg.m_icon;
        card.transform.Find("UnlockTitle").GetComponent<TMP_Text>().text = msg.m_topic;
        card.transform.Find("UnlockDescription").GetComponent<TMP_Text>().text = msg.m_description;
        m_unlockMessages.Add(card);
    }

    private void UpdateBiomeFound(float dt)
    {
        if (m_biomeTimer < 0f) return;
        m_biomeTimer += dt;
        if (m_biomeTimer <= m_messageDuration) return;
        if (m_biomeMsgInstance != null) Object.Destroy(m_biomeMsgInstance);
        m_biomeMsgInstance = null;
        m_biomeFoundStinger.SetActive(false);
        m_biomeTimer = -1f;
    }

    /// <summary>How long an unlock card has been up.</summary>
    private class UnlockTimer : MonoBehaviour
    {
        public float m_time;
    }
}
