/*
 * Builds absolute Dropbox request URIs by joining a relative API path onto one of two base URLs,
 * the RPC host or the content host.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LANBEVIA.App.Services;

public sealed record DropboxApiEndpoints(string ApiBaseUrl, string ContentBaseUrl)
{
    public static DropboxApiEndpoints Default { get; } = new("https://api.dropboxapi.com/", "https://content.dropboxapi.com/");

    public Uri Api(string relativePath) => new(new Uri(ApiBaseUrl), relativePath.TrimStart('/'));

    public Uri Content(string relativePath) => new(new Uri(ContentBaseUrl), relativePath.TrimStart('/'));
}
