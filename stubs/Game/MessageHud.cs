// Stand-in for the game's on-screen messages (MessageHud: the top-left and centre texts, each cleared after a while) and its pointer input (ZInput).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public TMP_Text m_messageText;
    public TMP_Text m_messageCenterText;
    // Seconds a message stays up.
    public float m_messageTime = 4f;

    private float m_msgTimer = -1f;
    private float m_msgCenterTimer = -1f;

    private void Awake()
    {
        instance = this;
        gameObject.AddComponent<Canvas>();
        m_messageText = NewText("TopLeftMessage", new Vector2(-800f, 450f));
        m_messageCenterText = NewText("CenterMessage", new Vector2(0f, 200f));
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private TMP_Text NewText(string name, Vector2 at)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        TMP_Text text = go.AddComponent<TextMeshProUGUI>();
        text.rectTransform.anchoredPosition = at;
        return text;
    }

    /// <summary>
    /// A new message replaces the shown one at once and the icon is ignored, whereas the game's HUD
    /// queues top-left messages and shows their icons.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
            m_msgCenterTimer = 0f;
        }
        else
        {
            m_messageText.text = text;
            m_msgTimer = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_msgTimer >= 0f && (m_msgTimer += dt) > m_messageTime)
        {
            m_msgTimer = -1f;
            m_messageText.text = "";
        }
        if (m_msgCenterTimer >= 0f && (m_msgCenterTimer += dt) > m_messageTime)
        {
            m_msgCenterTimer = -1f;
            m_messageCenterText.text = "";
        }
    }
}

public static class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;
}
