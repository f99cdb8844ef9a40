/* Stand-in for the native back end psws.dll, which can't be had here.
   Solve hands back body_params when it holds a <body> tag, so a caller chooses the answer;
   otherwise it answers <body>COMANDO|SESION|BODY</body>. Info answers <body>APPLICATION|BODY</body>.
   Answers are BSTRs as Mono reads and frees them: a 4-byte byte length, UTF-16LE text, a 2-byte 0. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static void *bstr(const char *parts[], int n) {
    size_t len = 0;
    for (int i = 0; i < n; i++)
        len += strlen(parts[i]);
    uint32_t *mem = malloc(4 + 2 * len + 2);
    uint16_t *out = (uint16_t *)(mem + 1);
    size_t k = 0;
    for (int i = 0; i < n; i++) {
        const unsigned char *s = (const unsigned char *)parts[i];
        while (*s) {
            uint32_t c = *s++;
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            c &= extra ? 0x3F >> extra : 0xFF;
            for (; extra > 0 && (*s & 0xC0) == 0x80; extra--)
                c = (c << 6) | (*s++ & 0x3F);
            if (c >= 0x10000) {
                c -= 0x10000;
                out[k++] = 0xD800 | (c >> 10);
                c = 0xDC00 | (c & 0x3FF);
            }
            out[k++] = c;
        }
    }
    out[k] = 0;
    *mem = 2 * k;
    return out;
}

#define OR_EMPTY(s) ((s) ? (s) : "")

void *Solve(const char *sesionIn, const char *head_params, const char *body_params, const char *dirtmp,
            const char *class_path, const char *comando) {
    const char *body = OR_EMPTY(body_params);
    if (strstr(body, "<body>"))
        return bstr(&body, 1);
    const char *parts[] = { "<body>", OR_EMPTY(comando), "|", OR_EMPTY(sesionIn), "|", body, "</body>" };
    return bstr(parts, 7);
}

void *Info(const char *class_path, const char *application, const char *body_params) {
    const char *parts[] = { "<body>", OR_EMPTY(application), "|", OR_EMPTY(body_params), "</body>" };
    return bstr(parts, 5);
}

/* Looked up by ServicioWeb, never called. */
void *Comando(const char *cmd, const char *dirtmp, const char *sessionIn) { return NULL; }

void *ComandoWeb(const char *cmd, const char *postedParams, const char *dirtmp, const char *sessionInp,
                 const char *headers, int returnHeaders) { return NULL; }
