/*
 * Checks three building blocks of the message layer without a connection. DataProcessor must pick
 * the first registered converter whose Type matches, and fall back to a BaseMessage for an unknown
 * type. PeerTalk must frame and unframe in its 16-byte big-endian layout. TagCounter must count up
 * and wrap past uint.MaxValue.
 */
using System;
using System.Reflection;
using Obvirex.Clients.Photobooth.IosComms.Domain;
using Obvirex.Clients.Photobooth.IosComms.Domain.Converters;
using Obvirex.Clients.Photobooth.IosComms.Domain.Messages;
using Obvirex.Clients.Photobooth.IosComms.USB;
using Xunit;

namespace Obvirex.Clients.Photobooth.IosComms.Tests
{
    public class MessageRulesTests
    {
        /// <summary>
        /// It claims the TextMessage type but returns a bare BaseMessage, so the result shows which
        /// converter won.
        /// </summary>
        private class OtherTextConverter : DataConverter
        {
            public override BaseMessage Convert(string data)
            {
                return new BaseMessage();
            }

            public override int Type
            {
                get { return (int) MessageTypes.TextMessage; }
            }
        }

        [Fact]
        public void ConvertsWithTheFirstConverterOfTheTypeAndGivesABaseMessageForAnUnknownType()
        {
            // TextMessageConverter is registered before OtherTextConverter. Type 101 must
            // therefore yield a TextMessage, not a BaseMessage.
            var processor = new DataProcessor(new DataConverter[]
            {
                new NameChangeConverter(),
                new TextMessageConverter(),
                new OtherTextConverter()
            });

            Assert.Equal("Hi", Assert.IsType<TextMessage>(processor.Convert("{\"Text\":\"Hi\"}", 101)).Text);
            Assert.IsType<BaseMessage>(processor.Convert("{\"Text\":\"Hi\"}", 999));
        }

        [Fact]
        public void FramesAndUnframesThePeerTalkLayout()
        {
            var peerTalk = new PeerTalk();
            var frame = peerTalk.CreatePTRequest(new PTProtocol()
            {
                Header = new PTHeader() {Version = 1, Type = 0x01A4, Tag = 0x0A0B0C0D},
                Body = new PTBody() {Content = "é"}
            });
            // The trailing bytes 0xC3 0xA9 are é in UTF-8, which is why the payload size is 2.
            Assert.Equal(new byte[] {0, 0, 0, 1, 0, 0, 0x01, 0xA4, 0x0A, 0x0B, 0x0C, 0x0D, 0, 0, 0, 2, 0xC3, 0xA9},
                frame);

            var header = peerTalk.CreateHeaderFromData(frame.AsSpan(0, 16).ToArray());
            Assert.Equal(new uint[] {1, 0x01A4, 0x0A0B0C0D, 2},
                new[] {header.Version, header.Type, header.Tag, header.PayloadSize});
            Assert.Equal("é", peerTalk.CreateBodyFromData(frame.AsSpan(16).ToArray()).Content);
            Assert.Equal("", peerTalk.CreateBodyFromData(new byte[0]).Content);

            // A header-only frame carries payload size 0, even though PayloadSize here is 5.
            var headerOnly = peerTalk.CreatePTRequest(new PTHeader() {Version = 1, Type = 424, Tag = 3, PayloadSize = 5});
            Assert.Equal(new byte[] {0, 0, 0, 1, 0, 0, 0x01, 0xA8, 0, 0, 0, 3, 0, 0, 0, 0}, headerOnly);
        }

        [Fact]
        public void TagsCountUpFromIntMaxValueAndWrapAfterUintMaxValue()
        {
            var first = TagCounter.GetNextCount();
            Assert.True(first > int.MaxValue);
            Assert.Equal(first + 1, TagCounter.GetNextCount());

            // Reflection sets the private counter to uint.MaxValue - 1. The next call then gives
            // uint.MaxValue, and the one after wraps to int.MaxValue.
            typeof(TagCounter).GetField("_counter", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, uint.MaxValue - 1);
            Assert.Equal(uint.MaxValue, TagCounter.GetNextCount());
            Assert.Equal((uint) int.MaxValue, TagCounter.GetNextCount());
            Assert.Equal((uint) int.MaxValue + 1, TagCounter.GetNextCount());
        }
    }
}
