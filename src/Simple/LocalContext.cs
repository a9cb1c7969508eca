/*
 * Parses one HTTP/1.1 request from a TCP connection and writes back one buffered response. Parse
 * reads the request line, then the headers, then exactly Content-Length bytes of body, and wraps
 * that body in a memory stream. Handlers fill Response.OutputStream, headers and status, and
 * nothing reaches the socket until Close. Close writes the head and the whole buffer, then
 * disposes the client, so each connection carries exactly one exchange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GpuTool.Simple {
 /// <summary>
 /// One HTTP/1.1 exchange on a loopback connection: the request is read whole by Parse, and the
 /// response is held until Close sends it and closes the connection.
 /// </summary>
 public sealed class LocalContext {
  public sealed class LocalRequest {
   public IPEndPoint RemoteEndPoint{get;internal set;}public Uri Url{get;internal set;}public string HttpMethod{get;internal set;}public string ContentType{get;internal set;}public Stream InputStream{get;internal set;}
   public Dictionary<string,string> Headers{get;}=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  }
  public sealed class LocalResponse {
   readonly TcpClient client;
   internal LocalResponse(TcpClient client){this.client=client;}
   public int StatusCode{get;set;}=200;public string ContentType{get;set;}
   public Dictionary<string,string> Headers{get;}=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);public MemoryStream OutputStream{get;}=new MemoryStream();
   /// <summary>
   /// Content-Length is taken from the buffer's full length, and WriteTo sends every byte whatever
   /// the stream's position is.
   /// </summary>
   public void Close(){
    using(client){
     // The reason phrase is the enum name, so 404 gives "HTTP/1.1 404 NotFound"; a code with no
     // enum member prints its number twice.
     StringBuilder head=new StringBuilder("HTTP/1.1 "+StatusCode+" "+(HttpStatusCode)StatusCode+"\r\n");
     if(ContentType!=null)head.Append("Content-Type: "+ContentType+"\r\n");
     foreach(KeyValuePair<string,string> header in Headers)head.Append(header.Key+": "+header.Value+"\r\n");
     // Content-Length and Connection are always written after the caller's headers.
     head.Append("Content-Length: "+OutputStream.Length+"\r\nConnection: close\r\n\r\n");
     Stream stream=client.GetStream();byte[] bytes=Encoding.ASCII.GetBytes(head.ToString());stream.Write(bytes,0,bytes.Length);OutputStream.WriteTo(stream);
    }
   }
  }
  public LocalRequest Request{get;}=new LocalRequest();public LocalResponse Response{get;}
  LocalContext(TcpClient client){Response=new LocalResponse(client);}
  /// <summary>
  /// Reads byte by byte up to the line feed, so no byte of the body is taken with the headers.
  /// </summary>
  static string ReadLine(Stream stream){
   List<byte> line=new List<byte>();
   // A closed stream returns -1 before any line feed, and that ends the read with an IOException
   // instead of looping.
   for(int next=stream.ReadByte();next!='\n';next=stream.ReadByte()){if(next<0)throw new IOException("Connection closed inside the request");line.Add((byte)next);}
   return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
  }
  public static LocalContext Parse(TcpClient client,string origin){
   LocalContext context=new LocalContext(client);LocalRequest request=context.Request;Stream stream=client.GetStream();
   string[] first=ReadLine(stream).Split(' ');
   // The line must split on single spaces into exactly three parts, so "x" alone or a target
   // containing a space is refused.
   if(first.Length!=3||!first[2].StartsWith("HTTP/1."))throw new InvalidDataException("Bad request line");
   // The target is resolved against the bridge's origin, so "/api/status" becomes that path under
   // the origin's scheme, host and port.
   request.HttpMethod=first[0];request.Url=new Uri(new Uri(origin),first[1]);request.RemoteEndPoint=(IPEndPoint)client.Client.RemoteEndPoint;
   // A line with no colon, or one whose colon is its first character, is refused. A repeated
   // header name keeps only the last value, and names match in any case.
   for(string line=ReadLine(stream);line!="";line=ReadLine(stream)){int colon=line.IndexOf(':');if(colon<1)throw new InvalidDataException("Bad header line");request.Headers[line.Substring(0,colon).Trim()]=line.Substring(colon+1).Trim();}
   string type,length;request.ContentType=request.Headers.TryGetValue("Content-Type",out type)?type:null;
   // A missing Content-Length means an empty body. A non-numeric value fails in int.Parse, and a
   // negative one fails when the array is created.
   byte[] body=new byte[request.Headers.TryGetValue("Content-Length",out length)?int.Parse(length):0];
   // Read may return fewer bytes than asked for, so the loop keeps going until the array is full.
   // A zero-byte read means the peer closed the connection.
   for(int read=0,count;read<body.Length;read+=count)if((count=stream.Read(body,read,body.Length-read))==0)throw new IOException("Connection closed inside the body");
   request.InputStream=new MemoryStream(body);return context;
  }
 }
}
