/*
 * Exception types for reader errors: ReaderCommException covers transport and protocol failures
 * and ReaderCodeException a status code from the reader, so a catch of ReaderException takes both.
 */
using System;

namespace SReaderAPI {
    /// <summary>
    /// 读写器异常
    /// </summary>
    public class ReaderException : Exception {
        public ReaderException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// 通信异常：连接失败、超时、CRC 校验失败或命令不被支持
    /// </summary>
    public class ReaderCommException : ReaderException {
        public ReaderCommException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// 读写器返回了非零状态码，消息中带有该状态码
    /// </summary>
    public class ReaderCodeException : ReaderException {
        /// <summary>
        /// "X2" gives at least two uppercase hex digits, so code 5 appends " 0x05" and 0xF8 appends
        /// " 0xF8".
        /// </summary>
        public ReaderCodeException(string message, int code) : base(message + " 0x" + code.ToString("X2"))
        {
        }
    }
}
