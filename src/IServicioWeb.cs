/*
 * Declares the WCF REST contract for the web service: each operation ties an HTTP method and a URI
 * template to a method. GET routes take their strings from the query or the path. Most POST routes
 * take the raw request body as a Stream. RawMapper has every content type read as raw bytes, so
 * those Stream parameters receive the body as sent.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;

namespace ServicioWeb
{
    [ServiceContract]
    public interface IServicioWeb {
        /// <summary>
        /// Operations that return Stream send their bytes unchanged. Operations that return String
        /// go through WCF's default XML response format and arrive wrapped in a string element,
        /// with markup escaped.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "sys")]
        Stream sys();

        [OperationContract]
        [WebGet(UriTemplate = "Comando?body={body}")]
        String Comando(String body);

        /// <summary>
        /// PostComando is overloaded, and WCF needs a distinct operation name for each overload.
        /// Without this Name, it would clash with the POST overload named PostComando below.
        /// </summary>
        [OperationContract(Name = "PostComandoGet")]
        [WebGet(UriTemplate = "PostComando?cmd={cmd}")]
        String PostComando(String cmd);

        /// <summary>
        /// This template matches any single-segment GET path. WCF's template matching prefers
        /// literal segments, so sys, Comando and PostComando still reach their own operations.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "{cmd}")]
        Stream GetComando(String cmd);

        [OperationContract(Name = "PostComando")]
        [WebInvoke(Method = "POST", UriTemplate = "PostComando")]
        Stream PostComando(Stream Param);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "xjs")]
        Stream xjs(Stream Param);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "json")]
        Stream json(Stream Param);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "app")]
        Stream app(Stream Param);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "version")]
        Stream version(Stream Param);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "info")]
        Stream info(Stream Param);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "submit")]
        Stream submit(Stream Param);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "upload")]
        Stream upload(Stream stream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "uploadfile")]
        Stream uploadfile(Stream stream);

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "appUploadfile")]
        Stream appUploadfile(Stream stream);

        /// <summary>
        /// Both values come from path segments, so this POST operation does not read its body.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "validateId/{cmd}/{guid}")]
        Stream validateId(String cmd, String guid);

        /// <summary>
        /// A single OPTIONS operation on "*" answers preflight requests for every path.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "OPTIONS", UriTemplate = "*")]
        void Options();
    }

    /// <summary>
    /// Returning Raw for every content type, whether JSON, XML, form or multipart, keeps WCF from
    /// parsing the body. The Stream parameters then get the bytes exactly as the client sent them.
    /// </summary>
    public class RawMapper : WebContentTypeMapper {
        public override WebContentFormat GetMessageFormatForContentType(String contentType) {
            return WebContentFormat.Raw;
        }
    }
}
