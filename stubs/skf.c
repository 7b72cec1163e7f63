/*
 * Stand-in for a USB key's SKF driver (the GM/T 0016 interface), not the real product: a plain
 * model built as SKF_APP.dll (and copied as GEA.dll). The key's storage is the token folder of
 * token.h (laid out by make-token.sh); no token folder means no device is present.
 */
#include "token.h"
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define SAR_OK 0
#define SAR_FAIL 0x0A000001
#define SAR_INVALIDPARAMERR 0x0A000006
#define SAR_BUFFER_TOO_SMALL 0x0A000020
#define SAR_PIN_INCORRECT 0x0A000024
#define SAR_PIN_LOCKED 0x0A000025
#define SAR_APPLICATION_NOT_EXISTS 0x0A00002E
#define SAR_FILE_NOT_EXIST 0x0A000031

#define SGD_SM3 1
#define SGD_SM2_1 0x00020100

/* Device, application and container handles; name is the container's name. */
struct handle
{
    char name[256];
};

static intptr_t new_handle(const char *name)
{
    struct handle *h = calloc(1, sizeof *h);
    if (h != NULL && name != NULL)
        snprintf(h->name, sizeof h->name, "%s", name);
    return (intptr_t)h;
}

/* "SKF-" + serial number; 0 on success. */
static int device_name(char *out, size_t n)
{
    char sn[200];
    if (token_text("sn", sn, sizeof sn) != 0)
        return -1;
    snprintf(out, n, "SKF-%s", sn);
    return 0;
}

/* Writes one name as a multi-string (name, NUL, NUL) into buf when given; returns its size. */
static size_t one_name_list(const char *name, char *buf)
{
    size_t len = strlen(name) + 2;
    if (buf != NULL)
    {
        memcpy(buf, name, len - 1);
        buf[len - 1] = 0;
    }
    return len;
}

/* containers/<container>/<file> into out. */
static void container_file(char *out, size_t n, void *hContainer, const char *file)
{
    snprintf(out, n, "containers/%s/%s", ((struct handle *)hContainer)->name, file);
}

/* Whether dir/name is a folder (and not "." or ".."). */
static int is_folder(const char *dir, const char *name)
{
    char path[4096];
    struct stat st;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return strcmp(name, ".") != 0 && strcmp(name, "..") != 0 && stat(path, &st) == 0
           && S_ISDIR(st.st_mode);
}

uint32_t SKF_EnumDev(int32_t bPresent, char *szNameList, intptr_t *pulSize)
{
    char name[256];
    (void)bPresent;
    if (pulSize == NULL)
        return SAR_INVALIDPARAMERR;
    if (device_name(name, sizeof name) != 0)
    {
        *pulSize = 0;
        if (szNameList != NULL)
            szNameList[0] = 0;
        return SAR_OK;
    }
    *pulSize = (intptr_t)one_name_list(name, szNameList);
    return SAR_OK;
}

uint32_t SKF_ConnectDev(const char *szName, intptr_t *phDev)
{
    char name[256];
    if (szName == NULL || phDev == NULL)
        return SAR_INVALIDPARAMERR;
    if (device_name(name, sizeof name) != 0 || strcmp(name, szName) != 0)
        return SAR_FAIL;
    *phDev = new_handle(NULL);
    return *phDev ? SAR_OK : SAR_FAIL;
}

uint32_t SKF_DisConnectDev(void *hDev)
{
    free(hDev);
    return SAR_OK;
}

uint32_t SKF_EnumApplication(void *hDev, char *szAppName, intptr_t *pulSize)
{
    char app[256];
    (void)hDev;
    if (pulSize == NULL)
        return SAR_INVALIDPARAMERR;
    if (token_text("app", app, sizeof app) != 0)
        return SAR_FAIL;
    *pulSize = (intptr_t)one_name_list(app, szAppName);
    return SAR_OK;
}

uint32_t SKF_OpenApplication(void *hDev, const char *szAppName, intptr_t *phApplication)
{
    char app[256];
    (void)hDev;
    if (szAppName == NULL || phApplication == NULL)
        return SAR_INVALIDPARAMERR;
    if (token_text("app", app, sizeof app) != 0 || strcmp(app, szAppName) != 0)
        return SAR_APPLICATION_NOT_EXISTS;
    *phApplication = new_handle(NULL);
    return *phApplication ? SAR_OK : SAR_FAIL;
}

uint32_t SKF_CloseApplication(void *hApplication)
{
    free(hApplication);
    return SAR_OK;
}

uint32_t SKF_VerifyPIN(void *hApplication, uint32_t ulPINType, const char *szPIN,
                       int32_t *pulRetryCount)
{
    char pin[256], text[32];
    int tries, maxtries;
    (void)hApplication;
    (void)ulPINType;
    if (pulRetryCount == NULL)
        return SAR_INVALIDPARAMERR;
    if (token_text("pin", pin, sizeof pin) != 0 || token_text("tries", text, sizeof text) != 0)
        return SAR_FAIL;
    tries = atoi(text);
    if (token_text("maxtries", text, sizeof text) != 0)
        return SAR_FAIL;
    maxtries = atoi(text);
    if (tries <= 0)
    {
        *pulRetryCount = 0;
        return SAR_PIN_LOCKED;
    }
    if (strcmp(pin, szPIN != NULL ? szPIN : "") == 0)
        tries = maxtries;
    else
        tries--;
    snprintf(text, sizeof text, "%d", tries);
    if (token_write("tries", text, (long)strlen(text)) != 0)
        return SAR_FAIL;
    *pulRetryCount = tries;
    return tries == maxtries ? SAR_OK : SAR_PIN_INCORRECT;
}

uint32_t SKF_EnumContainer(void *hApplication, unsigned char *szContainerName, int32_t *pulSize)
{
    char path[4096];
    struct dirent **list = NULL;
    int count, i;
    size_t need = 1, len;
    unsigned char *out = szContainerName;
    uint32_t rv = SAR_OK;
    (void)hApplication;
    if (pulSize == NULL)
        return SAR_INVALIDPARAMERR;
    if (token_path(path, sizeof path, "containers") != 0)
        return SAR_FAIL;
    count = scandir(path, &list, NULL, alphasort);
    for (i = 0; i < count; i++)
    {
        if (is_folder(path, list[i]->d_name))
            need += strlen(list[i]->d_name) + 1;
    }
    if (out != NULL && (*pulSize < 0 || (size_t)*pulSize < need))
        rv = SAR_BUFFER_TOO_SMALL;
    else if (out != NULL)
    {
        for (i = 0; i < count; i++)
        {
            if (is_folder(path, list[i]->d_name))
            {
                len = strlen(list[i]->d_name) + 1;
                memcpy(out, list[i]->d_name, len);
                out += len;
            }
        }
        *out = 0;
    }
    for (i = 0; i < count; i++)
        free(list[i]);
    free(list);
    *pulSize = (int32_t)need;
    return rv;
}

uint32_t SKF_OpenContainer(void *hApplication, const char *szContainerName,
                           intptr_t *phContainer)
{
    char path[4096];
    (void)hApplication;
    if (szContainerName == NULL || *szContainerName == 0 || phContainer == NULL)
        return SAR_INVALIDPARAMERR;
    if (token_path(path, sizeof path, "containers") != 0 || !is_folder(path, szContainerName))
        return SAR_FILE_NOT_EXIST;
    *phContainer = new_handle(szContainerName);
    return *phContainer ? SAR_OK : SAR_FAIL;
}

uint32_t SKF_CreateContainer(void *hApplication, const char *szContainerName,
                             intptr_t *phContainer)
{
    char rel[512], path[4096];
    (void)hApplication;
    if (szContainerName == NULL || *szContainerName == 0 || phContainer == NULL)
        return SAR_INVALIDPARAMERR;
    if (token_path(path, sizeof path, "containers") != 0)
        return SAR_FAIL;
    mkdir(path, 0700);
    snprintf(rel, sizeof rel, "containers/%s", szContainerName);
    if (token_path(path, sizeof path, rel) != 0 || mkdir(path, 0700) != 0)
        return SAR_FAIL;
    *phContainer = new_handle(szContainerName);
    return *phContainer ? SAR_OK : SAR_FAIL;
}

uint32_t SKF_CloseContainer(void *hContainer)
{
    free(hContainer);
    return SAR_OK;
}

uint32_t SKF_ExportCertificate(void *hContainer, int32_t bSignFlag, unsigned char *pbCert,
                               int32_t *pulCertLen)
{
    char rel[512];
    unsigned char *der;
    long len;
    uint32_t rv = SAR_OK;
    if (hContainer == NULL || pulCertLen == NULL)
        return SAR_INVALIDPARAMERR;
    container_file(rel, sizeof rel, hContainer, bSignFlag ? "sign.crt" : "enc.crt");
    if ((der = token_read(rel, &len)) == NULL)
        return SAR_FILE_NOT_EXIST;
    if (pbCert != NULL && (*pulCertLen < 0 || *pulCertLen < len))
        rv = SAR_BUFFER_TOO_SMALL;
    else if (pbCert != NULL)
        memcpy(pbCert, der, len);
    *pulCertLen = (int32_t)len;
    free(der);
    return rv;
}

uint32_t SKF_GenECCKeyPair(void *hContainer, uint32_t ulAlgId, unsigned char *pBlob)
{
    char rel[512];
    EVP_PKEY *key;
    uint32_t rv = SAR_FAIL;
    if (hContainer == NULL || pBlob == NULL || ulAlgId != SGD_SM2_1)
        return SAR_INVALIDPARAMERR;
    if ((key = sm2_generate()) == NULL)
        return SAR_FAIL;
    container_file(rel, sizeof rel, hContainer, "sm2sign.key");
    memset(pBlob, 0, 132);
    pBlob[1] = 1;   /* BitLen = 256, little-endian */
    if (sm2_public_xy(key, pBlob + 36, pBlob + 100) == 0 && token_save_key(rel, key) == 0)
        rv = SAR_OK;
    EVP_PKEY_free(key);
    return rv;
}

uint32_t SKF_DigestInit(void *hDev, uint32_t ulAlgID, const unsigned char *pPubKey,
                        const char *pucID, int32_t ulIDLen, intptr_t *phHash)
{
    EVP_MD_CTX *md;
    unsigned char z[32];
    (void)hDev;
    if (ulAlgID != SGD_SM3 || phHash == NULL)
        return SAR_INVALIDPARAMERR;
    if ((md = EVP_MD_CTX_new()) == NULL || !EVP_DigestInit_ex(md, EVP_sm3(), NULL))
    {
        EVP_MD_CTX_free(md);
        return SAR_FAIL;
    }
    if (pPubKey != NULL && pucID != NULL && ulIDLen > 0)
    {
        if (sm2_z(pPubKey + 36, pPubKey + 100, pucID, (size_t)ulIDLen, z) != 0
            || !EVP_DigestUpdate(md, z, 32))
        {
            EVP_MD_CTX_free(md);
            return SAR_FAIL;
        }
    }
    *phHash = (intptr_t)md;
    return SAR_OK;
}

uint32_t SKF_Digest(void *hHash, const unsigned char *pbData, int32_t ulDataLen,
                    unsigned char *pbHashData, int32_t *pulHashLen)
{
    unsigned int len = 32;
    uint32_t rv = SAR_OK;
    if (hHash == NULL || pulHashLen == NULL || ulDataLen < 0 || (pbData == NULL && ulDataLen > 0))
        return SAR_INVALIDPARAMERR;
    if (pbHashData == NULL)
        return SAR_INVALIDPARAMERR;
    if (*pulHashLen < 32)
    {
        *pulHashLen = 32;
        return SAR_BUFFER_TOO_SMALL;
    }
    if (!EVP_DigestUpdate(hHash, pbData, (size_t)ulDataLen)
        || !EVP_DigestFinal_ex(hHash, pbHashData, &len))
        rv = SAR_FAIL;
    *pulHashLen = 32;
    EVP_MD_CTX_free(hHash);
    return rv;
}

uint32_t SKF_ECCSignData(void *hContainer, const unsigned char *pbData, int32_t ulDataLen,
                         unsigned char *pSignature)
{
    char rel[512];
    EVP_PKEY *key;
    uint32_t rv = SAR_FAIL;
    if (hContainer == NULL || pbData == NULL || ulDataLen != 32 || pSignature == NULL)
        return SAR_INVALIDPARAMERR;
    container_file(rel, sizeof rel, hContainer, "sm2sign.key");
    if ((key = token_key(rel)) == NULL)
        return SAR_FILE_NOT_EXIST;
    memset(pSignature, 0, 128);
    if (sm2_sign_digest(key, pbData, pSignature + 32, pSignature + 96) == 0)
        rv = SAR_OK;
    EVP_PKEY_free(key);
    return rv;
}
