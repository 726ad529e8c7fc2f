/* Stand-in for Windows secur32.dll (SSPI), the client side that GARNOTIA.Security.SSPI calls:
   AcquireCredentialsHandle, InitializeSecurityContext, FreeContextBuffer, FreeCredentialsHandle,
   DeleteSecurityContext. It is not NTLM: the "NTLM" and "Negotiate" packages both run the plain
   three-message exchange of the shared protocol notes (tokens start "STUBSSP\0"; 1 negotiate,
   2 challenge from the server, 3 authenticate with user, domain and an FNV-1a response over
   nonce || password) that the proxy stand-in checks. A credential without an explicit identity
   is SSPI_STUB_USER (else $USER, else "user"), SSPI_STUB_DOMAIN (else "WORKGROUP") and
   SSPI_STUB_PASSWORD (else empty). Mono binds CharSet.Auto imports to the ...A names with UTF-8
   strings; the identity structure may be ANSI (UTF-8) or UNICODE (UTF-16). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <pthread.h>

#define SEC_E_OK 0
#define SEC_I_CONTINUE_NEEDED 0x00090312
#define SEC_E_INSUFFICIENT_MEMORY ((int32_t)0x80090300)
#define SEC_E_INVALID_HANDLE ((int32_t)0x80090301)
#define SEC_E_SECPKG_NOT_FOUND ((int32_t)0x80090305)
#define SEC_E_INVALID_TOKEN ((int32_t)0x80090308)
#define SEC_E_OUT_OF_SEQUENCE ((int32_t)0x80090310)
#define SEC_E_BUFFER_TOO_SMALL ((int32_t)0x80090321)
#define ISC_REQ_ALLOCATE_MEMORY 0x100
#define SECBUFFER_TOKEN 2
#define SEC_WINNT_AUTH_IDENTITY_UNICODE 2
#define NEVER INT64_MAX

typedef struct { uintptr_t lower, upper; } SecHandle;
typedef struct { uint32_t cbBuffer, BufferType; void *pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion, cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct {
	void *User; uint32_t UserLength; void *Domain; uint32_t DomainLength;
	void *Password; uint32_t PasswordLength; uint32_t Flags;
} SEC_WINNT_AUTH_IDENTITY;

/* Credentials and contexts: a context copies its credential's identity, so it outlives it. A
   handle is (object address, kind) and is valid while the object is in the live list. */
enum { CRED = 1, CTX = 2 };
struct obj { struct obj *next; int kind, state; const char *package; char *user, *domain, *password; };
static struct obj *live;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static const char magic[8] = "STUBSSP";

static struct obj *find(const SecHandle *h, int kind)
{
	struct obj *o;
	for (o = live; h && o; o = o->next)
		if ((uintptr_t)o == h->lower && h->upper == (uintptr_t)kind && o->kind == kind)
			return o;
	return NULL;
}

static void release(struct obj *o)
{
	struct obj **p;
	for (p = &live; *p != o; p = &(*p)->next)
		;
	*p = o->next;
	if (o->password)
		memset(o->password, 0, strlen(o->password));
	free(o->user); free(o->domain); free(o->password); free(o);
}

static const char *env(const char *name, const char *name2, const char *def)
{
	const char *v = getenv(name);
	if ((!v || !*v) && name2)
		v = getenv(name2);
	return v && *v ? v : def;
}

/* An identity string as UTF-8: copied when ANSI, converted when UTF-16; len counts units. */
static char *text(const void *s, uint32_t len, uint32_t flags, const char *def)
{
	const uint16_t *w = s;
	char *out, *o;
	uint32_t i, c;
	if (!s)
		return strdup(def);
	if (!(out = o = malloc((size_t)len * 3 + 1)))
		return NULL;
	if (!(flags & SEC_WINNT_AUTH_IDENTITY_UNICODE)) {
		memcpy(out, s, len);
		out[len] = 0;
		return out;
	}
	for (i = 0; i < len; i++) {
		c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < len && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80) {
			*o++ = c;
		} else if (c < 0x800) {
			*o++ = 0xC0 | c >> 6;
			*o++ = 0x80 | (c & 0x3F);
		} else if (c < 0x10000) {
			*o++ = 0xE0 | c >> 12;
			*o++ = 0x80 | (c >> 6 & 0x3F);
			*o++ = 0x80 | (c & 0x3F);
		} else {
			*o++ = 0xF0 | c >> 18;
			*o++ = 0x80 | (c >> 12 & 0x3F);
			*o++ = 0x80 | (c >> 6 & 0x3F);
			*o++ = 0x80 | (c & 0x3F);
		}
	}
	*o = 0;
	return out;
}

int32_t AcquireCredentialsHandleA(const char *principal, const char *package, uint32_t use,
	void *logonId, const SEC_WINNT_AUTH_IDENTITY *id, void *getKeyFn, void *getKeyArg,
	SecHandle *cred, int64_t *expiry)
{
	struct obj *o;
	uint32_t f = id ? id->Flags : 0;
	(void)principal; (void)use; (void)logonId; (void)getKeyFn; (void)getKeyArg;
	if (!package || (strcasecmp(package, "NTLM") && strcasecmp(package, "Negotiate")))
		return SEC_E_SECPKG_NOT_FOUND;
	if (!cred || !(o = calloc(1, sizeof *o)))
		return SEC_E_INSUFFICIENT_MEMORY;
	o->kind = CRED;
	o->package = strcasecmp(package, "NTLM") ? "Negotiate" : "NTLM";
	o->user = text(id ? id->User : NULL, id ? id->UserLength : 0, f, env("SSPI_STUB_USER", "USER", "user"));
	o->domain = text(id ? id->Domain : NULL, id ? id->DomainLength : 0, f, env("SSPI_STUB_DOMAIN", NULL, "WORKGROUP"));
	o->password = text(id ? id->Password : NULL, id ? id->PasswordLength : 0, f, env("SSPI_STUB_PASSWORD", NULL, ""));
	if (!o->user || !o->domain || !o->password) {
		free(o->user); free(o->domain); free(o->password); free(o);
		return SEC_E_INSUFFICIENT_MEMORY;
	}
	pthread_mutex_lock(&lock);
	o->next = live;
	live = o;
	pthread_mutex_unlock(&lock);
	cred->lower = (uintptr_t)o;
	cred->upper = CRED;
	if (expiry)
		*expiry = NEVER;
	return SEC_E_OK;
}

static SecBuffer *token_buffer(SecBufferDesc *d)
{
	uint32_t i;
	for (i = 0; d && i < d->cBuffers; i++)
		if ((d->pBuffers[i].BufferType & 0x0FFFFFFF) == SECBUFFER_TOKEN)
			return &d->pBuffers[i];
	return NULL;
}

static unsigned char *put16(unsigned char *p, const char *s)
{
	size_t n = strlen(s);
	p[0] = n & 0xFF;
	p[1] = n >> 8 & 0xFF;
	memcpy(p + 2, s, n);
	return p + 2 + n;
}

/* Writes the next token to the output buffer: type 1 for a new context, type 3 answering the
   server's type 2. */
static int32_t respond(struct obj *c, SecBufferDesc *in, SecBufferDesc *out, uint32_t req)
{
	SecBuffer *ib = token_buffer(in), *ob = token_buffer(out);
	const unsigned char *nonce, *pw;
	uint64_t h = 0xcbf29ce484222325ULL;
	unsigned char *p;
	size_t len;
	int i;
	if (!ob)
		return SEC_E_INVALID_TOKEN;
	if (c->state == 0) {
		len = 9 + strlen(c->package);
	} else if (c->state != 1) {
		return SEC_E_OUT_OF_SEQUENCE;
	} else if (!ib || ib->cbBuffer != 17 || !ib->pvBuffer || memcmp(ib->pvBuffer, magic, 8) ||
		((unsigned char *)ib->pvBuffer)[8] != 2) {
		return SEC_E_INVALID_TOKEN;
	} else {
		len = 9 + 8 + 2 + strlen(c->user) + 2 + strlen(c->domain);
	}
	if (!(req & ISC_REQ_ALLOCATE_MEMORY) && (ob->cbBuffer < len || !ob->pvBuffer))
		return SEC_E_BUFFER_TOO_SMALL;
	if ((req & ISC_REQ_ALLOCATE_MEMORY) && !(ob->pvBuffer = malloc(len)))
		return SEC_E_INSUFFICIENT_MEMORY;
	ob->cbBuffer = len;
	p = ob->pvBuffer;
	memcpy(p, magic, 8);
	if (c->state == 0) {
		p[8] = 1;
		memcpy(p + 9, c->package, strlen(c->package));
		return SEC_I_CONTINUE_NEEDED;
	}
	nonce = (unsigned char *)ib->pvBuffer + 9;
	for (i = 0; i < 8; i++)
		h = (h ^ nonce[i]) * 0x100000001b3ULL;
	for (pw = (const unsigned char *)c->password; *pw; pw++)
		h = (h ^ *pw) * 0x100000001b3ULL;
	p[8] = 3;
	for (i = 0; i < 8; i++)
		p[9 + i] = h >> (8 * i) & 0xFF;
	put16(put16(p + 17, c->user), c->domain);
	return SEC_E_OK;
}

static int32_t initialize(SecHandle *cred, SecHandle *ctx, uint32_t req, SecBufferDesc *in,
	SecHandle *newctx, SecBufferDesc *out, uint32_t *attr, int64_t *expiry)
{
	struct obj *c, *cr;
	int32_t ret = SEC_E_INSUFFICIENT_MEMORY;
	if (ctx) {
		if (!(c = find(ctx, CTX)))
			return SEC_E_INVALID_HANDLE;
		ret = respond(c, in, out, req);
	} else {
		if (!(cr = find(cred, CRED)) || !newctx)
			return SEC_E_INVALID_HANDLE;
		if (!(c = calloc(1, sizeof *c)))
			return SEC_E_INSUFFICIENT_MEMORY;
		c->kind = CTX;
		c->package = cr->package;
		c->next = live;
		live = c;
		if ((c->user = strdup(cr->user)) && (c->domain = strdup(cr->domain)) &&
			(c->password = strdup(cr->password)))
			ret = respond(c, in, out, req);
		if (ret < 0) {
			release(c);
			return ret;
		}
		newctx->lower = (uintptr_t)c;
		newctx->upper = CTX;
	}
	if (ret < 0)
		return ret;
	c->state++;
	if (attr)
		*attr = req;
	if (expiry)
		*expiry = NEVER;
	return ret;
}

int32_t InitializeSecurityContextA(SecHandle *cred, SecHandle *ctx, const char *target,
	uint32_t req, uint32_t reserved1, uint32_t drep, SecBufferDesc *in, uint32_t reserved2,
	SecHandle *newctx, SecBufferDesc *out, uint32_t *attr, int64_t *expiry)
{
	int32_t ret;
	(void)target; (void)reserved1; (void)drep; (void)reserved2;
	pthread_mutex_lock(&lock);
	ret = initialize(cred, ctx, req, in, newctx, out, attr, expiry);
	pthread_mutex_unlock(&lock);
	return ret;
}

int32_t FreeContextBuffer(void *buffer)
{
	free(buffer);
	return SEC_E_OK;
}

static int32_t free_handle(SecHandle *h, int kind)
{
	struct obj *o;
	pthread_mutex_lock(&lock);
	if ((o = find(h, kind)))
		release(o);
	pthread_mutex_unlock(&lock);
	return o ? SEC_E_OK : SEC_E_INVALID_HANDLE;
}

int32_t FreeCredentialsHandle(SecHandle *cred) { return free_handle(cred, CRED); }
int32_t DeleteSecurityContext(SecHandle *ctx) { return free_handle(ctx, CTX); }
