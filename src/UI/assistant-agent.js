// 电脑任务面板的显示：进度行与需要你回答的请求。
window.agentLog=text=>{const log=betaEl('agent-log');log.textContent+=(log.textContent?'\n':'')+text;log.scrollTop=log.scrollHeight};
window.agentAsk=(text,buttons,input)=>{const box=betaEl('agent-ask');box.textContent='';const p=document.createElement('p');p.textContent=text;box.appendChild(p);
 let field=null;if(input){field=document.createElement('textarea');field.maxLength=2000;box.appendChild(field)}
 for(const [label,act] of buttons){const b=document.createElement('button');b.textContent=label;b.onclick=()=>{box.textContent='';act(field&&field.value.trim())};box.appendChild(b)}};
