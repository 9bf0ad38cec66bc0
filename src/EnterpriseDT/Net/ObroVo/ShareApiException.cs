/*
 * Exception type that carries only a message string.
 */
using System;

namespace EnterpriseDT.Net.ObroVo {

	public class ShareApiException : Exception {

		public ShareApiException(string msg) : base(msg) {
		}
	}
}
