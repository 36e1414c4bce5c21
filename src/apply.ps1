# Installs a staged preview update. PreviewUpdates.PrepareAsync writes this script into the stage
# folder with the public update key in place of the placeholder below, beside update.json and
# update.zip; PreparedPreviewUpdate.LaunchAsync starts it with Windows PowerShell 5.1. It checks the
# staged files again by the program's rules, unpacks them and creates "ready"; once the program
# answers with "apply" and has exited, it copies the files over Root, starts the updated program
# and removes the stage. Any failure stops it with a non-zero exit before Root is touched.
param(
    [Parameter(Mandatory = $true)][string]$Root,
    [Parameter(Mandatory = $true)][string]$Stage,
    [Parameter(Mandatory = $true)][string]$InstalledVersion,
    [Parameter(Mandatory = $true)][int]$ParentPid
)
$ErrorActionPreference = 'Stop'
Set-StrictMode -Version 2
Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.FileSystem

$PublicKey = '__SOLNETIA_PUBLIC_UPDATE_KEY__'
$Channel = 'windows-light'
$ExtractedLimit = 16 * 1024 * 1024
$BundleEntries = @(
    'Microsoft.Web.WebView2.Core.dll',
    'Microsoft.Web.WebView2.WinForms.dll',
    'SOLNETIA-Light.exe',
    'SOLNETIA-Light.exe.config',
    'WebView2-SDK-LICENSE.txt',
    'WebView2Loader.dll',
    '使用说明.txt'
)
$VersionPattern = '\A(?:0|[1-9]\d{0,3})\.(?:0|[1-9]\d{0,3})\.(?:0|[1-9]\d{0,3})\z'

function Fail([string]$message) {
    [Console]::Error.WriteLine($message)
    exit 1
}

function Read-Field($fields, [string]$name, [string]$kind) {
    $property = $fields.PSObject.Properties[$name]
    if ($null -eq $property) { Fail "Invalid preview manifest field $name." }
    $value = $property.Value
    if ($kind -eq 'text' -and -not ($value -is [string])) { Fail "Invalid preview manifest text." }
    if ($kind -eq 'integer' -and -not ($value -is [int] -or $value -is [long])) { Fail "Invalid preview manifest integer." }
    return $value
}

try {
    $strict = New-Object System.Text.UTF8Encoding($false, $true)
    # The signature covers the raw payload bytes, checked before they are parsed.
    $envelope = [System.IO.File]::ReadAllText((Join-Path $Stage 'update.json'), $strict) | ConvertFrom-Json
    $payload = [Convert]::FromBase64String((Read-Field $envelope 'payload' 'text'))
    $signature = [Convert]::FromBase64String((Read-Field $envelope 'signature' 'text'))
    $keyXml = $strict.GetString([Convert]::FromBase64String($PublicKey))
    $rsa = [System.Security.Cryptography.RSA]::Create()
    $rsa.FromXmlString($keyXml)
    if ($keyXml -match '<D>' -or $rsa.KeySize -lt 2048 -or $signature.Length -ne $rsa.KeySize / 8 -or
        -not $rsa.VerifyData($payload, $signature, [System.Security.Cryptography.HashAlgorithmName]::SHA256,
            [System.Security.Cryptography.RSASignaturePadding]::Pkcs1)) { Fail 'Invalid preview update signature.' }

    $fields = $strict.GetString($payload) | ConvertFrom-Json
    if ((Read-Field $fields 'schema' 'integer') -ne 1 -or (Read-Field $fields 'audience' 'text') -cne $Channel) { Fail 'Wrong preview update channel.' }
    $version = Read-Field $fields 'version' 'text'
    if ($version -notmatch $VersionPattern -or $InstalledVersion -notmatch $VersionPattern) { Fail 'Invalid preview version.' }
    if ([version]$version -le [version]$InstalledVersion) { Fail 'Update must be newer.' }
    $bytes = Read-Field $fields 'bytes' 'integer'
    $sha256 = Read-Field $fields 'sha256' 'text'
    if ($bytes -lt 1 -or $bytes -gt 8 * 1024 * 1024 -or $sha256 -cnotmatch '\A[a-f0-9]{64}\z') { Fail 'Invalid preview update artifact.' }

    $archive = Join-Path $Stage 'update.zip'
    if ((Get-Item -LiteralPath $archive).Length -ne $bytes) { Fail 'Update size mismatch.' }
    if ((Get-FileHash -LiteralPath $archive -Algorithm SHA256).Hash.ToLowerInvariant() -cne $sha256) { Fail 'Update checksum mismatch.' }

    $files = Join-Path $Stage 'files'
    $zip = [System.IO.Compression.ZipFile]::OpenRead($archive)
    try {
        $expected = [System.Collections.Generic.HashSet[string]]::new([string[]]$BundleEntries, [StringComparer]::Ordinal)
        $expanded = 0
        foreach ($entry in $zip.Entries) {
            if (-not $expected.Remove($entry.FullName) -or $entry.Length -lt 1 -or $entry.Length -gt $ExtractedLimit - $expanded) { Fail 'Unexpected preview update file.' }
            $expanded += $entry.Length
        }
        if ($expected.Count -ne 0) { Fail 'Incomplete preview update package.' }
        $null = New-Item -ItemType Directory -Path $files
        foreach ($entry in $zip.Entries) {
            [System.IO.Compression.ZipFileExtensions]::ExtractToFile($entry, (Join-Path $files $entry.FullName))
        }
    }
    finally { $zip.Dispose() }
    $null = New-Item -ItemType File -Path (Join-Path $Stage 'ready')

    # The program answers "ready" with "apply"; without it, nothing is installed.
    $deadline = [DateTime]::UtcNow.AddSeconds(30)
    while (-not (Test-Path -LiteralPath (Join-Path $Stage 'apply'))) {
        if ([DateTime]::UtcNow -ge $deadline) {
            Remove-Item -LiteralPath $Stage -Recurse -Force
            Fail 'The preview did not approve the update.'
        }
        Start-Sleep -Milliseconds 150
    }

    # The program's files are in use until it exits.
    $parent = Get-Process -Id $ParentPid -ErrorAction SilentlyContinue
    if ($null -ne $parent -and -not $parent.WaitForExit(60000)) { Fail 'The preview is still running.' }

    foreach ($name in $BundleEntries) {
        Copy-Item -LiteralPath (Join-Path $files $name) -Destination (Join-Path $Root $name) -Force
    }
    Start-Process -FilePath (Join-Path $Root 'SOLNETIA-Light.exe') -WorkingDirectory $Root
    Remove-Item -LiteralPath $Stage -Recurse -Force
}
catch {
    Fail $_.Exception.Message
}
