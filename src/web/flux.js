// Ce que partagent les pages : appels à l'API, suivi de l'état, liste des éléments, WebSocket du relais
const $ = s => document.querySelector(s);
let entetes = {};

async function api(chemin, options = {}) {
	const r = await fetch(chemin, { ...options, headers: entetes });
	const json = (r.headers.get('content-type') || '').includes('json') ? await r.json() : null;
	if (!r.ok) throw Object.assign(new Error(json?.erreur || r.statusText), { code: r.status });
	return json;
}

const poster = (chemin, corps) => api(chemin, { method: 'POST', body: JSON.stringify(corps) });
const erreur = e => $('#erreur').textContent = e ? e.message : '';

function envoyer(route, fichiers) {
	for (const f of fichiers) api(route + '?nom=' + encodeURIComponent(f.name), { method: 'PUT', body: f }).then(() => erreur(), erreur);
}

function taille(n) {
	return n < 1024 ? n + ' o' : n < 1 << 20 ? (n / 1024).toFixed(0) + ' Ko' : (n / (1 << 20)).toFixed(1) + ' Mo';
}

// seq dit ce que la page a déjà ; un autre gen veut dire que des éléments ont été effacés
function suivre(route, miseAJour, actions) {
	let seq = 0, gen = null, elements = [];
	async function tour() {
		try {
			let e = await api(route + '?depuis=' + seq);
			if (e.gen !== gen) { gen = e.gen; elements = []; e = await api(route + '?depuis=0'); }
			elements.push(...e.elements);
			seq = e.seq;
			miseAJour(e);
			$('#liste').replaceChildren(...elements.slice().reverse().map(el => {
				const li = document.createElement('li');
				li.className = el.sens;
				li.append((el.sens === 'pc' ? '→ PC : ' : '→ téléphone : ') + (el.type === 'texte' ? el.texte : el.nom + ' (' + taille(el.taille) + ')'));
				for (const [texte, agir] of actions(el)) {
					const b = document.createElement('button');
					b.textContent = texte;
					b.onclick = () => agir().catch(erreur);
					li.append(' ', b);
				}
				return li;
			}));
		} catch (x) { erreur(x); }
		setTimeout(tour, 1500);
	}
	tour();
}

// Un WebSocket qui se rouvre tout seul quand il tombe
function relais(url, recu) {
	const r = {};
	(function ouvrir() {
		const ws = r.ws = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + url);
		ws.onmessage = recu;
		ws.onclose = () => setTimeout(ouvrir, 2000);
	})();
	return r;
}

async function fond(route) {
	try {
		const r = await fetch(route, { headers: entetes });
		if (r.ok) document.body.style.backgroundImage = 'url(' + URL.createObjectURL(await r.blob()) + ')';
	} catch { }
}
