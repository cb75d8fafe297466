/*
 * Stores one chat entry with its role, its text and the local time it was created, plus optional
 * image data that the five-argument constructor fills in along with HasImage.
 */
using System;
using System.Drawing;

namespace GrasshopperAI.Dev
{
    public class ChatMessage
    {
        public ChatRole Role { get; set; }
        public string Content { get; set; }
        public DateTime Timestamp { get; set; }

        public bool HasImage { get; set; } = false;
        public Image ImageThumbnail { get; set; } = null;
        public string ImageBase64 { get; set; } = null;
        public string ImageMimeType { get; set; } = null;

        /// <summary>
        /// Text-only entry, so the image properties keep their null defaults.
        /// </summary>
        public ChatMessage(ChatRole role, string content)
        {
            Role = role;
            Content = content;
            Timestamp = DateTime.Now;
            HasImage = false;
        }

        /// <summary>
        /// Sets HasImage to true without checking that image, base64 or mimeType are non-null.
        /// </summary>
        public ChatMessage(ChatRole role, string content, Image image, string base64, string mimeType)
        {
            Role = role;
            Content = content;
            Timestamp = DateTime.Now;
            HasImage = true;
            ImageThumbnail = image;
            ImageBase64 = base64;
            ImageMimeType = mimeType;
        }
    }
}
