/*
 * Reads a nested chunk container from a byte buffer, either fetched over HTTP by Load or passed
 * straight to Parse. Parse demands that the buffer open with an ASCII "MARM" list chunk and that
 * this one root chunk consume the buffer exactly. ReadListChunk and ReadChunk recurse through
 * MemoryViewReader views: a chunk whose first four bytes are "MARM" becomes a ListChunk of parsed
 * children, and any other becomes a DataChunk that points into the shared buffer rather than
 * copying it. Every read is bounds-checked and each failure travels outward as an Error result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLBENIX {
    public class MarmLoader {
        /// <summary>
        /// Common view of both chunk kinds. For a data chunk, bytes is the whole shared buffer and
        /// offset and count locate the payload, while children is null. For a list chunk, bytes,
        /// MakeReader and GetChunkBytes return null and offset and count are 0, so a null children
        /// list is the way to tell the kinds apart.
        /// </summary>
        public interface IChunk {
            byte[] type { get; }
            byte[] bytes { get; }
            int offset { get; }
            int count { get; }
            List<IChunk> children { get; }
            MemoryViewReader MakeReader();
            byte[] GetChunkBytes();
            bool MatchesType(string asciiString);
        }

        /// <summary>
        /// Turns an HTTP promise into a parsed root chunk. Transport errors are checked first
        /// (ML-1), then any status outside 200–299 (ML-2), then a null body (ML-3); only a body
        /// that passes all three reaches Parse, and a rejection of httpPromise itself is passed on
        /// unchanged.
        /// </summary>
        public static Promise<IChunk, Error> Load(Promise<IHttpResponse, Error> httpPromise, Uri url) {
            var promise = new Promise<IChunk, Error>();

            httpPromise.Then((response) => {
                if (response.error != null) {
                    promise.Reject(new Error(
                        "URL " + url + " failed to load: " + response.error,
                        "ML-1"
                    ));
                    return;
                }
                if (response.status < 200 || response.status >= 300) {
                    promise.Reject(new Error(
                        "URL " + url + " failed to load with status code " + response.status,
                        "ML-2"
                    ));
                    return;
                }

                var responseBytes = response.bodyBytes;
                if (responseBytes == null) {
                    promise.Reject(new Error(
                        "URL " + url + " contained no response body",
                        "ML-3"
                    ));
                    return;
                }
                Parse(responseBytes, url).Match(
                    chunk => promise.Accept(chunk),
                    err => promise.Reject(err)
                );
            }, (err) => promise.Reject(err));

            return promise;
        }

        /// <summary>
        /// Synchronous entry point. The signature is only peeked so that ReadListChunk can read and
        /// check it again. ML-7 and ML-8 wrap a lower error's text with the URL; ML-6 means the
        /// root list chunk and its alignment padding ended before the buffer did.
        /// </summary>
        public static Result<IChunk, Error> Parse(byte[] data, Uri url) {
            if (data == null) {
                return Result<IChunk, Error>.Err(new Error(
                    "URL " + url + " contained no response body",
                    "ML-4"
                ));
            }
            var reader = new MemoryViewReader(data, 0, data.Length);
            return reader.PeekBytes(4).Match(
                (signature) => {
                    if (!IsMarmSignature(signature)) {
                        return Result<IChunk, Error>.Err(new Error(
                            "URL " + url + " did not contain MARM header",
                            "ML-5"
                        ));
                    }
                    return ReadListChunk(reader)
                        .Match(
                            (chunk) => {
                                if (!reader.AtEnd()) {
                                    return Result<IChunk, Error>.Err(new Error(
                                        "URL " + url + " contained garbage at end of MARM response",
                                        "ML-6"
                                    ));
                                }
                                return Result<IChunk, Error>.Ok(chunk);
                            },
                            err => Result<IChunk, Error>.Err(new Error(
                                "URL " + url + ": " + err,
                                "ML-7"
                            ))
                        );
                },
                err => Result<IChunk, Error>.Err(new Error(
                    "URL " + url + ": " + err,
                    "ML-8"
                ))
            );
        }

        /// <summary>
        /// Forward-only cursor over the slice from _start up to _end of a byte array that several
        /// readers and data chunks may share. Every read or skip first checks that count is
        /// non-negative and fits in what is left, returning an error without moving, so _position
        /// stays within the slice.
        /// </summary>
        public class MemoryViewReader {
            public MemoryViewReader(byte[] backingMemory, int start, int length) {
                _backingMemory = backingMemory;
                _start = start;
                _end = start + length;
                _position = start;
            }

            public Result<byte[], Error> ReadBytes(int count) {
                if (count < 0 || count > _end - _position) {
                    return Result<byte[], Error>.Err(new Error(
                        "Unexpected end of buffer",
                        "ML-10"
                    ));
                }
                var bytes = new byte[count];
                Array.Copy(_backingMemory, _position, bytes, 0, count);
                _position += count;
                return Result<byte[], Error>.Ok(bytes);
            }

            public Result<uint, Error> ReadUInt32() {
                return ReadBytes(4).Match(
                    bytes => {
                        // Little-endian: the bytes 10 01 00 00 give 0x10 + (0x01 << 8) = 272.
                        var result = (uint)(bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24));
                        return Result<uint, Error>.Ok(result);
                    },
                    err => Result<uint, Error>.Err(err)
                );
            }

            /// <summary>
            /// Same bounds check as ReadBytes but leaves _position unchanged, which lets ReadChunk
            /// and Parse inspect a signature before the chunk readers consume it.
            /// </summary>
            public Result<byte[], Error> PeekBytes(int count) {
                if (count < 0 || count > _end - _position) {
                    return Result<byte[], Error>.Err(new Error(
                        "Unexpected end of buffer",
                        "ML-11"
                    ));
                }
                var bytes = new byte[count];
                Array.Copy(_backingMemory, _position, bytes, 0, count);
                return Result<byte[], Error>.Ok(bytes);
            }

            public Result<Unit, Error> SkipBytes(int count) {
                if (count < 0 || count > _end - _position) {
                    return Result<Unit, Error>.Err(new Error(
                        "Unexpected end of buffer",
                        "ML-12"
                    ));
                }
                _position += count;
                return Result<Unit, Error>.Ok(Unit.unit);
            }

            /// <summary>
            /// Alignment is counted from this reader's own _start, not from the start of the array.
            /// With 40 bytes consumed, misalignment is 8 and 8 more bytes are skipped to reach 48;
            /// if that padding runs past _end, the SkipBytes error (ML-12) is returned.
            /// </summary>
            public Result<Unit, Error> SkipToAlignment() {
                var misalignment = (_position - _start) % 16;
                if (misalignment > 0) {
                    return SkipBytes(16 - misalignment);
                }
                return Result<Unit, Error>.Ok(Unit.unit);
            }

            public bool AtEnd() {
                return _position == _end;
            }

            /// <summary>
            /// The offset is captured before skipping, so the chunk gets the start of its payload;
            /// no bytes are copied, and the chunk keeps a reference to the backing array.
            /// </summary>
            public Result<IChunk, Error> ReadIntoDataChunk(byte[] type, int count) {
                var newOffset = _position;
                return SkipBytes(count).Match(
                    ok => Result<IChunk, Error>.Ok(new DataChunk(type, _backingMemory, newOffset, count)),
                    err => Result<IChunk, Error>.Err(err)
                );
            }

            /// <summary>
            /// The child reader covers the next count bytes of the same array and starts its own
            /// alignment count there, while this reader jumps past them.
            /// </summary>
            public Result<MemoryViewReader, Error> ReadIntoSubReader(int count) {
                var newOffset = _position;
                return SkipBytes(count).Match(
                    ok => Result<MemoryViewReader, Error>.Ok(new MemoryViewReader(_backingMemory, newOffset, count)),
                    err => Result<MemoryViewReader, Error>.Err(err)
                );
            }

            private byte[] _backingMemory;
            private int _start;
            private int _end;
            private int _position;
        }

        /// <summary>
        /// Only GetChunkBytes copies; MakeReader gives a fresh reader over the same payload on each
        /// call, so several readers can walk it independently.
        /// </summary>
        class DataChunk : IChunk {
            public DataChunk(byte[] type, byte[] bytes, int offset, int count) {
                this.type = type;
                this.bytes = bytes;
                this.offset = offset;
                this.count = count;
            }

            public byte[] type { get; private set; }
            public byte[] bytes { get; private set; }
            public int offset { get; private set; }
            public int count { get; private set; }
            public List<IChunk> children { get { return null; } }

            public MemoryViewReader MakeReader() {
                return new MemoryViewReader(bytes, offset, count);
            }

            public byte[] GetChunkBytes() {
                var ret = new byte[count];
                Array.Copy(bytes, offset, ret, 0, count);
                return ret;
            }

            public bool MatchesType(string asciiString) {
                return SignatureMatchesAscii(type, asciiString);
            }
        }

        /// <summary>
        /// Its type is the four bytes after the length field, not the "MARM" signature, so
        /// MatchesType compares against that inner type.
        /// </summary>
        class ListChunk : IChunk {
            public ListChunk(byte[] type, List<IChunk> children) {
                this.type = type;
                this.children = children;
            }

            public byte[] type { get; private set; }
            public byte[] bytes { get { return null; } }
            public int offset { get { return 0; } }
            public int count { get { return 0; } }
            public List<IChunk> children { get; private set; }

            public MemoryViewReader MakeReader() {
                return null;
            }

            public byte[] GetChunkBytes() {
                return null;
            }

            public bool MatchesType(string asciiString) {
                return SignatureMatchesAscii(type, asciiString);
            }
        }

        /// <summary>
        /// Dispatches on a peeked signature: "MARM" means a nested list chunk, and anything else a
        /// data chunk whose signature becomes its type.
        /// </summary>
        static Result<IChunk, Error> ReadChunk(MemoryViewReader reader) {
            return reader.PeekBytes(4).Match(
                (signature) => {
                    if (IsMarmSignature(signature)) {
                        return ReadListChunk(reader);
                    } else {
                        return ReadDataChunk(reader);
                    }
                },
                (Error err) => Result<IChunk, Error>.Err(err)
            );
        }

        /// <summary>
        /// A list chunk header is 16 bytes: "MARM", a uint32 payload length, a 4-byte type and 4
        /// skipped bytes. The length counts only the child area; a value above int.MaxValue turns
        /// negative under C#'s default unchecked cast and is refused by the count &lt; 0 check in
        /// SkipBytes.
        /// </summary>
        static Result<IChunk, Error> ReadListChunk(MemoryViewReader reader) {
            return reader.ReadBytes(4).Match(
                (signature) => {
                    if (!IsMarmSignature(signature)) {
                        return Result<IChunk, Error>.Err(new Error(
                            "Unexpected list chunk signature",
                            "ML-9"
                        ));
                    }
                    return reader.ReadUInt32().Match(
                        (length) => {
                            return reader.ReadBytes(4).Match(
                                (type) => {
                                    return reader.SkipBytes(4).Match(
                                        ok => {
                                            return reader.ReadIntoSubReader((int)length).Match(
                                                (childReader) => {
                                                    var children = new List<IChunk>();
                                                    // Children are parsed until the sub-reader is
                                                    // exhausted; the first failing child aborts the
                                                    // whole list and its error is returned as is.
                                                    while (!childReader.AtEnd()) {
                                                        var childResult = ReadChunk(childReader);
                                                        if (childResult.IsErr()) {
                                                            return childResult;
                                                        }
                                                        childResult.IfOk(child => children.Add(child));
                                                    }
                                                    // Padding after the child area is skipped on the
                                                    // parent reader, so the next sibling starts on a
                                                    // 16-byte boundary of the parent's slice.
                                                    return reader.SkipToAlignment().Match(
                                                        (ok2) => Result<IChunk, Error>.Ok(new ListChunk(type, children)),
                                                        (err) => Result<IChunk, Error>.Err(err)
                                                    );
                                                },
                                                (err) => Result<IChunk, Error>.Err(err)
                                            );
                                        },
                                        (err) => Result<IChunk, Error>.Err(err)
                                    );
                                },
                                (err) => Result<IChunk, Error>.Err(err)
                            );
                        },
                        (err) => Result<IChunk, Error>.Err(err)
                    );
                },
                (Error err) => Result<IChunk, Error>.Err(err)
            );
        }

        /// <summary>
        /// A data chunk header is also 16 bytes: a 4-byte signature used as the type, a uint32
        /// payload length and 8 skipped bytes, followed by the payload and padding to the next
        /// 16-byte boundary. A 20-byte payload thus occupies 16 + 20 + 12 = 48 bytes.
        /// </summary>
        static Result<IChunk, Error> ReadDataChunk(MemoryViewReader reader) {
            return reader.ReadBytes(4).Match(
                (signature) => {
                    return reader.ReadUInt32().Match(
                        (length) => reader.SkipBytes(8).Match(
                            (ok) =>  reader.ReadIntoDataChunk(signature, (int)length).Match(
                                (chunk) =>  reader.SkipToAlignment().Match(
                                    (ok2) => Result<IChunk, Error>.Ok(chunk),
                                    (err) => Result<IChunk, Error>.Err(err)
                                ),
                                (err) => Result<IChunk, Error>.Err(err)
                            ),
                            (err) => Result<IChunk, Error>.Err(err)
                        ),
                        (err) => Result<IChunk, Error>.Err(err)
                    );
                },
                (err) => Result<IChunk, Error>.Err(err)
            );
        }

        static bool IsMarmSignature(byte[] signature) {
            return SignatureMatchesAscii(signature, "MARM");
        }

        /// <summary>
        /// Byte-wise comparison against the ASCII encoding, so the lengths must match too: a 3-byte
        /// signature never equals "MARM".
        /// </summary>
        static bool SignatureMatchesAscii(byte[] signature, string asciiString) {
            return signature.SequenceEqual(Encoding.ASCII.GetBytes(asciiString));
        }
    }
}
